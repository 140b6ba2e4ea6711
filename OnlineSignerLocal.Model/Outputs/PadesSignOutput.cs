/*
 * Returns a single file DTO, held in PadesFile, as a LogicResult payload.
 */
using OnlineSignerLocal.Model.DTOs;

namespace OnlineSignerLocal.Model.Outputs
{
    public class PadesSignOutput : Output
    {
        public FileDetailDto PadesFile { get; set; }

        public PadesSignOutput()
        {
        }
    }
}
