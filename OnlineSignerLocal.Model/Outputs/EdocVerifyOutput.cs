/*
 * Returns a verification result mapped into a DTO, as an Output that LogicResult can carry.
 */
using OnlineSignerLocal.Model.DTOs;

namespace OnlineSignerLocal.Model.Outputs
{
    public class EdocVerifyOutput : Output
    {
        public EdocVerificationMappedDto Result { get; set; }

        public EdocVerifyOutput()
        {
        }
    }
}
