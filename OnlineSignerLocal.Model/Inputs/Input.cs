/*
 * Empty base class that BaseSignInput, FilesInput, FullSignInput and EdocSignInput derive from.
 */
namespace OnlineSignerLocal.Model.Inputs
{
    public class Input
    {
        public Input()
        {
        }
    }
}
