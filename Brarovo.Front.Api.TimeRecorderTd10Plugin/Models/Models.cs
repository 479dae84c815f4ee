/*
 * Newtonsoft.Json shapes for a web reply: error, warning and form-validation flags plus a list of
 * entries, each with a numeric id, a state time, a stamp state and an optional user and card id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Models
{
    class NotifyTurnoutResponseBraratroWeb
    {
        [JsonProperty("error")]
        public bool Error { get; set; }

        [JsonProperty("warning")]
        public bool Warning { get; set; }

        [JsonProperty("data")]
        public List<Datum> Data { get; set; }

        [JsonProperty("formValidationError")]
        public bool FormValidationError { get; set; }
    }

    /// <summary>
    /// UserId and CardId are both nullable, so an entry may carry either identity, both or neither.
    /// </summary>
    class Datum
    {
        [JsonProperty("user_id")]
        public Guid? UserId { get; set; }

        [JsonProperty("card_id")]
        public int? CardId { get; set; }

        [JsonProperty("id")]
        public ulong Id { get; set; }

        [JsonProperty("state_time")]
        public DateTime StateTime { get; set; }

        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumStampIndexState State { get; set; }
    }
}
