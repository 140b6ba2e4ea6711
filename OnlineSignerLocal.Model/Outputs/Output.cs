/*
 * Empty base type, and LogicResult accepts only types derived from it.
 */
namespace OnlineSignerLocal.Model.Outputs
{
    public class Output
    {
        public Output()
        {
        }
    }
}
