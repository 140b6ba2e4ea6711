/*
 * Wraps one raw byte payload, and it neither derives from Input nor has a validator.
 */
namespace OnlineSignerLocal.Model.Inputs
{
    public class EdocVerifyInput
    {
        public byte[] RawData { get; set; }

        public EdocVerifyInput()
        {
        }
    }
}
