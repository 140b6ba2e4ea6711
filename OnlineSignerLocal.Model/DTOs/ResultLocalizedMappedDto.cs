/*
 * Copies the status and message of a ResultLocalizedDto into a plain type that carries no JSON key
 * attributes.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class ResultLocalizedMappedDto
  {
    public string Status { get; set; }
    public string Message { get; set; }

    public static implicit operator ResultLocalizedMappedDto(ResultLocalizedDto resultLocalized)
    {
      // The source has to be non-null, because its properties are read directly.
      return new ResultLocalizedMappedDto
      {
        Message = resultLocalized.Message,
        Status = resultLocalized.Status
      };
    }
  }
}
