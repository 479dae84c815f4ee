using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Базовый тип ответа.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10Response : Td10Request
    {
        /// <summary>
        /// Код ошибки.
        /// Иногда == null
        /// </summary>
        [XmlElement(ElementName = "Error")]
        public int? Error { get; set; }

        /// <summary>
        /// Описание ошибки.
        /// </summary>
        [XmlIgnore]
        public string ErrorMessage { get; set; }
    }
}
