/*
 * JSON record of one turnout event: the event id, the user's Guid, the card, the stamp state and
 * its time. Equality compares all five fields. Equals and both operators log their inputs through
 * PluginHelpers.Debug, so one != call writes three groups of log entries: from !=, from == and
 * from Equals.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using System;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.ExternalOperationDtos
{
    [Serializable]
    public class NotifyTurnout
    {
        [JsonProperty("id")]
        public UInt64 Id { get; set; }

        [JsonProperty("user_id")]
        public Guid UserId { get; set; }

        [JsonProperty("card_id")]
        public string CardId { get; set; }

        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumStampIndexState State { get; set; }

        [JsonProperty("state_time")]
        public DateTime StateTime { get; set; }


        /// <summary>
        /// Returns false for null and for other types, because a null object is not a
        /// NotifyTurnout. Otherwise it compares the five values, not references.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If the object is not a NotifyTurnout, return false
            if (!(obj is NotifyTurnout)) { return false; }
            NotifyTurnout notifyTurnout = (NotifyTurnout)obj;

            PluginHelpers.Debug(PluginContext.Log, $"Equals called:");
            PluginHelpers.Debug(PluginContext.Log, this);
            PluginHelpers.Debug(PluginContext.Log, notifyTurnout);

            // CardId uses ordinal string equality. StateTime uses DateTime equality, which
            // compares ticks only and ignores Kind.
            if (this.Id != notifyTurnout.Id || this.UserId != notifyTurnout.UserId || this.CardId != notifyTurnout.CardId
                || this.State != notifyTurnout.State || this.StateTime != notifyTurnout.StateTime)
            {
                return false;
            }
            return true;
        }

        public static bool operator ==(NotifyTurnout left, NotifyTurnout right)
        {
            PluginHelpers.Debug(PluginContext.Log, $"== called:");
            PluginHelpers.Debug(PluginContext.Log, left);
            PluginHelpers.Debug(PluginContext.Log, right);

            // Two nulls are equal and one null is unequal. Otherwise the check goes to Equals,
            // which handles a null right side.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }
        public static bool operator !=(NotifyTurnout left, NotifyTurnout right)
        {
            PluginHelpers.Debug(PluginContext.Log, $"!= called:");
            PluginHelpers.Debug(PluginContext.Log, left);
            PluginHelpers.Debug(PluginContext.Log, right);

            // Defined as the negation of ==, so null handling and field comparison stay the same
            // for both operators.
            return !(left == right);
        }
    }
}
