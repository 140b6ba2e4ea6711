/*
 * Carries raw file bytes for a PAdES operation; no validator is attached.
 */
using OnlineSignerLocal.Model.DTOs;

namespace OnlineSignerLocal.Model.Inputs
{
    public class PadesFilesInput
    {
        public byte[] RawData { get; set; }
    }
}
