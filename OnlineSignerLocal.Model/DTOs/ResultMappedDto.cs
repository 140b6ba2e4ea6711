/*
 * Copies the status, message and parameter of a ResultDto into a plain type that carries no JSON
 * key attributes.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class ResultMappedDto
  {
    public string  Status { get; set; }
    public string Message { get; set; }
    public string Parameter { get; set; }

    public static implicit operator ResultMappedDto(ResultDto result)
    {
      // All three strings are copied as they stand, and the source has to be non-null.
      return new ResultMappedDto
      {
        Message = result.Message,
        Parameter = result.Parameter,
        Status = result.Status
      };
    }
  }
}
