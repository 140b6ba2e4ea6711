/*
 * Converts a DetailsDto into a form whose action list holds mapped items, each produced by a cast
 * to ActionBaseMappedDto.
 */
using System.Collections.Generic;
using System.Linq;

namespace OnlineSignerLocal.Model.DTOs
{
  public class DetailsMappedDto
  {
    public List<ActionBaseMappedDto> ActionBase { get; set; }

    public static implicit operator DetailsMappedDto(DetailsDto details)
    {
      // A null details or a null action list leaves ActionBase null rather than empty.
      return new DetailsMappedDto
      {
        ActionBase = details?.ActionBase?.Select(item => (ActionBaseMappedDto)item).ToList()
      };
    }
  }
}
