/*
 * Leaf verification action read from JSON with "@"-prefixed keys, plus a mapped form built by
 * implicit conversion.
 */
using Newtonsoft.Json;

namespace OnlineSignerLocal.Model.DTOs
{
    public class ActionDto
    {
        [JsonProperty("@id")]
        public string Id { get; set; }

        [JsonProperty("@localized_id")]
        public string Localized_id { get; set; }

        [JsonProperty("@object")]
        public string Object { get; set; }
        public ResultDto Result { get; set; }
        public ResultLocalizedDto ResultLocalized { get; set; }
    }

    public class ActionMappedDto
    {
        public string Id { get; set; }
        public string Object { get; set; }
        public ResultMappedDto Result { get; set; }
        /// <summary>
        /// Keeps only Id, Object and Result, dropping Localized_id and ResultLocalized. A null
        /// action throws NullReferenceException here.
        /// </summary>
        public static implicit operator ActionMappedDto(ActionDto action)
        {
            return new ActionMappedDto()
            {
                Id = action.Id,
                Object = action.Object,
                Result = action.Result
            };
        }
    }
}
