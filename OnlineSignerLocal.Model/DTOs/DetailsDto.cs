/*
 * Top-level JSON container whose "action" key holds the root list of verification actions.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.DTOs
{
    public class DetailsDto
    {
        [JsonProperty("action")]
        public List<ActionBaseDto> ActionBase { get; set; }
    }
}
