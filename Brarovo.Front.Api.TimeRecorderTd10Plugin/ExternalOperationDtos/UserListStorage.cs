/*
 * JSON record of one user: Guid id, name and integer card number. Name defaults to an empty
 * string.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.ExternalOperationDtos
{
    public class UserListStorage
    {
        [JsonProperty("user_id")]
        public Guid Id { get; set; }
        [JsonProperty("user_name")]
        public string Name { get; set; } = "";
        [JsonProperty("card_id")]
        public int Card { get; set; }
    }
}
