using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Ответ запроса версии.
    /// </summary>
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10VersionResponse : Td10Response
    {
        /// <summary>
        /// Версия.
        /// </summary>
        [XmlElement(ElementName = "Version")]
        public Version Version { get; set; }
    }
}
