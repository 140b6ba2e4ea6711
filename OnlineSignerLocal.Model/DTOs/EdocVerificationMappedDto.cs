/*
 * Flattens an EdocVerificationDto into plain fields by copying the result's status and message and
 * the time string, and by mapping each action.
 */
using System.Collections.Generic;
using System.Linq;

namespace OnlineSignerLocal.Model.DTOs
{
  public class EdocVerificationMappedDto
  {
    public string AllStatus { get; set; }
    public string Description { get; set; }
    public string VerificationTime { get; set; }
    public List<ActionBaseMappedDto> ActionBase { get; set; }

    public static implicit operator EdocVerificationMappedDto(EdocVerificationDto edocVerification)
    {
      // A missing Result or Details leaves the matching fields null, and ResultLocalized is not
      // carried over into the flattened form.
      return new EdocVerificationMappedDto
      {
        AllStatus = edocVerification.Result?.Status,
        Description = edocVerification.Result?.Message,
        ActionBase = edocVerification?.Details?.ActionBase?.Select(item => (ActionBaseMappedDto)item).ToList(),
        VerificationTime = edocVerification.VerificationTime
      };
    }
  }
}
