/*
 * Returns a single product number string as an Output for LogicResult.
 */
namespace OnlineSignerLocal.Model.Outputs
{
    public class VersionOutput : Output
    {
        public string ProductNumber { get; set; }

        public VersionOutput()
        {
        }
    }
}
