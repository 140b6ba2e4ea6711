/*
 * Pairs a mapped verification outcome with a list of original files, each held as a name and byte
 * pair.
 */
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.DTOs
{
  public class ParsedEdocDto
  {
    public EdocVerificationMappedDto EdocVerification { get; set; }
    public List<FileDetailDto> OriginalFiles { get; set; }
  }
}
