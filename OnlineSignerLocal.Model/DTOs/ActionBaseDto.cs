/*
 * Holds a nested tree of verification actions as read from JSON and maps it to a leaner form.
 * ActionBaseDto reads "@"-prefixed keys, and its children arrive under the "action" key into
 * ActionBase. The implicit conversion to ActionBaseMappedDto copies Id, Object, VerificationTime
 * and Result. It recurses through both child lists and leaves out Localized_id and
 * ResultLocalized.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace OnlineSignerLocal.Model.DTOs
{
    public class ActionBaseDto
    {
        [JsonProperty("@id")]
        public string Id { get; set; }

        [JsonProperty("@localized_id")]
        public string Localized_id { get; set; }

        [JsonProperty("@object")]
        public string Object { get; set; }
        public string VerificationTime { get; set; }
        public ResultDto Result { get; set; }
        public ResultLocalizedDto ResultLocalized { get; set; }
        public List<ActionDto> Action { get; set; }

        /// <summary>
        /// The JSON "action" key is bound to this list of nested ActionBaseDto, not to Action.
        /// </summary>
        [JsonProperty("action")]
        public List<ActionBaseDto> ActionBase { get; set; }
    }

    public class ActionBaseMappedDto
    {
        public string Id { get; set; }
        public string Object { get; set; }
        public string VerificationTime { get; set; }
        public ResultMappedDto Result { get; set; }
        public List<ActionMappedDto> Action { get; set; }
        public List<ActionBaseMappedDto> ActionBase { get; set; }

        /// <summary>
        /// Each explicit cast in the lambdas calls this same operator or ActionMappedDto's, so the
        /// whole tree is mapped. A null child list stays null because of ?., while a null
        /// actionBase throws.
        /// </summary>
        public static implicit operator ActionBaseMappedDto(ActionBaseDto actionBase)
        {
            return new ActionBaseMappedDto()
            {
                Id = actionBase.Id,
                Object = actionBase.Object,
                Result = actionBase.Result,
                ActionBase = actionBase.ActionBase?.Select(item => (ActionBaseMappedDto)item)?.ToList(),
                Action = actionBase.Action?.Select(item => (ActionMappedDto)item)?.ToList(),
                VerificationTime = actionBase.VerificationTime
            };
        }
    }
}
