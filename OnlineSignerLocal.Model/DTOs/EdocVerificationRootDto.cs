/*
 * Wraps one verification under a single EdocVerification property, as an outer envelope.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class EdocVerificationRootDto
  {
    public EdocVerificationDto EdocVerification { get; set; }
  }
}
