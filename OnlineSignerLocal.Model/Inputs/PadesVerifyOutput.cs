/*
 * Extends Output with a mapped PAdES verification result exposed as Result.
 */
using OnlineSignerLocal.Model.DTOs;
using OnlineSignerLocal.Model.Outputs;

namespace OnlineSignerLocal.Model.Inputs
{
    public class PadesVerifyOutput : Output
    {
        public PadesVerificationMappedDto Result { get; set; }
    }
}
