/*
 * Base for the request classes and, through Td10Response, the responses. It stores the command as
 * text under the TD10Request root.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Базовый тип запроса.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10Request
    {
        /// <summary>
        /// Команда.
        /// </summary>
        [XmlElement(ElementName = "Command")]
        public string Command { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless form, which defaults to GetConfig; derived
        /// classes pass their own command.
        /// </summary>
        public Td10Request() : this(EnumTd10Command.GetConfig) { }
        public Td10Request(EnumTd10Command  command)
        {
            Command = PluginHelpers.GetEnumMemberValue<EnumTd10Command> (command);
        }
    }
}
