/*
 * Holds a localized status and message, which Newtonsoft.Json binds to the @status and @message
 * keys.
 */
using Newtonsoft.Json;

namespace OnlineSignerLocal.Model.DTOs
{
  public class ResultLocalizedDto
  {
    [JsonProperty("@status")]
    public string Status { get; set; }

    [JsonProperty("@message")]
    public string Message { get; set; }
  }
}
