/*
 * Returns file DTOs as an Output, so they can be the payload of a LogicResult.
 */
using OnlineSignerLocal.Model.DTOs;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Outputs
{
    public class FilesOutput : Output
    {
        public List<FileDetailDto> Files { get; set; }

        public FilesOutput()
        {
        }
    }
}
