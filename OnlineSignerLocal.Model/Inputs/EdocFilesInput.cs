/*
 * Carries one raw byte payload, with no validator and no Input base type.
 */
namespace OnlineSignerLocal.Model.Inputs
{
    public class EdocFilesInput
    {
        public byte[] RawData { get; set; }

        public EdocFilesInput()
        {
        }
    }
}
