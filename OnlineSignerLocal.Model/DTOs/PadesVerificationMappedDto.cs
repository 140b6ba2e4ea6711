/*
 * Builds a flattened verification view from an EdocVerificationDto, using the same field mapping
 * as EdocVerificationMappedDto.
 */
using System.Collections.Generic;
using System.Linq;

namespace OnlineSignerLocal.Model.DTOs
{
  public class PadesVerificationMappedDto
  {
    public string AllStatus { get; set; }
    public string Description { get; set; }
    public string VerificationTime { get; set; }
    public List<ActionBaseMappedDto> ActionBase { get; set; }

    public static implicit operator PadesVerificationMappedDto(EdocVerificationDto edocVerification)
    {
      // Status and Message come from Result, so a null Result leaves both null, and a null Details
      // or action list leaves ActionBase null.
      return new PadesVerificationMappedDto
      {
        AllStatus = edocVerification.Result?.Status,
        Description = edocVerification.Result?.Message,
        ActionBase = edocVerification?.Details?.ActionBase?.Select(item => (ActionBaseMappedDto)item).ToList(),
        VerificationTime = edocVerification.VerificationTime
      };
    }
  }
}
