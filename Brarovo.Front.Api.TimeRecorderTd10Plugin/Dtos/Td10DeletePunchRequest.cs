/*
 * Builds the DeletePunch request, which names one punch by its UniqueId. The parameterless
 * constructor sets only the command, for XmlSerializer.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Удалить событие по id.
    /// </summary>
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10DeletePunchRequest : Td10Request
    {
        /// <summary>
        /// id события?
        /// </summary>
        [XmlElement(ElementName = "UniqueId")]
        public ulong UniqueId { get; set; }

        public Td10DeletePunchRequest() : base(EnumTd10Command.DeletePunch) { }
        /// <summary>
        /// punchId is copied as given; zero is not rejected.
        /// </summary>
        public Td10DeletePunchRequest(ulong punchId) : this()
        {
            UniqueId = punchId;
        }
    }
}
