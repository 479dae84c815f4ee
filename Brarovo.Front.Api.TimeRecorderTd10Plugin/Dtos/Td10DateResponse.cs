using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Ответ запроса даты.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10DateResponse : Td10Response
    {
        /// <summary>
        /// Состояние устройства: заблокирован или нет?
        /// </summary>
        [XmlElement(ElementName = "State")]
        public State State { get; set; }

        /// <summary>
        /// Дата.
        /// </summary>
        [XmlElement(ElementName = "Date")]
        public Date Date { get; set; }

        /// <summary>
        /// Время.
        /// </summary>
        [XmlElement(ElementName = "Time")]
        public Time Time { get; set; }
    }
}
