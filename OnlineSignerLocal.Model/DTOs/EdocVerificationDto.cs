/*
 * Holds one verification response: the result, its localized form, the verification time as text,
 * and the details.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class EdocVerificationDto
  {
    public ResultDto Result { get; set; }
    public string VerificationTime { get; set; }
    public ResultLocalizedDto ResultLocalized { get; set; }
    public DetailsDto Details { get; set; }
  }
}
