/*
 * Carries raw document bytes for PAdES verification, with no validator.
 */
namespace OnlineSignerLocal.Model.Inputs
{
    public class PadesVerifyInput
    {
        public byte[] RawData { get; set; }
    }
}
