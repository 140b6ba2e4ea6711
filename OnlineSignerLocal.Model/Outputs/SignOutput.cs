/*
 * Returns one file DTO in EdocFile, as an Output for LogicResult.
 */
using OnlineSignerLocal.Model.DTOs;

namespace OnlineSignerLocal.Model.Outputs
{
    public class SignOutput : Output
    {
        public FileDetailDto EdocFile { get; set; }

        public SignOutput()
        {
        }
    }
}
