/*
 * JSON contracts for commands sent to an external request handler. A request carries a command and
 * a new GUID transaction id; StringEnumConverter writes the command as its EnumMember text. A
 * response carries a result, a message, and a transaction id under the same trans_id key as the
 * request.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Td10ExternalRequestResponse
{
    /// <summary>
    /// Commands that other plug-ins send to TD10Server's ExternalRequest.
    /// </summary>
    public enum EnumExternalCommand
    {
        [EnumMember(Value = "Unknown")] Unknown,
        [EnumMember(Value = "SetDate")] SetDate,
        [EnumMember(Value = "RefreshUsers")] RefreshUsers,
        [EnumMember(Value = "RemoveAllUsers")] RemoveAllUsers,
        [EnumMember(Value = "ReadAllPunches")] ReadAllPunches,
        [EnumMember(Value = "RemoveAllPunches")] RemoveAllPunches,
        [EnumMember(Value = "ErrorCommand")] ErrorCommand
    }

    public class Td10ExternalRequest
    {
        public Td10ExternalRequest(EnumExternalCommand command)
        {
            Command = command;
            // Each request gets its own id, in the default hyphenated 36-character GUID form.
            TransactionId = Guid.NewGuid().ToString();
        }

        [JsonProperty("trans_id")]
        public string TransactionId { get; set; }

        [JsonProperty("command")]
        [JsonConverter(typeof(StringEnumConverter))]
        public EnumExternalCommand Command { get; set; }
    }

    public class Td10ExternalResponse
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("trans_id")]
        public string TransactionId { get; set; }
    }
}
