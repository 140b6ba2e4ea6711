/*
 * Holds a status, a message and a parameter, where status and message are read from JSON keys
 * prefixed with @.
 */
using Newtonsoft.Json;

namespace OnlineSignerLocal.Model.DTOs
{
  public class ResultDto
  {
    [JsonProperty("@status")]
    public string Status { get; set; }

    [JsonProperty("@message")]
    public string Message { get; set; }
    public string Parameter { get; set; }
  }
}
