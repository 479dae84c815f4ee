using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Ответ чтения конфигурации таймера.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10ConfigResponse : Td10Response
    {
        /// <summary>
        /// Конфигурация.
        /// </summary>
        [XmlElement(ElementName = "Config")]
        public Config Config { get; set; }

        /// <summary>
        /// Кол-во ежедневных автоматически изменяемых смен?
        /// </summary>
        [XmlElement(ElementName = "AutoBusinessChange")]
        public int AutoBusinessChange { get; set; }

        /// <summary>
        /// Автоматически изменять дневную смену на ... часов (не знаю ...),
        /// время текущей смены на текущим смещением AutoBusinessChange.
        /// Может быть отрицательным?
        /// </summary>
        [XmlElement(ElementName = "AutoBusinessHour")]
        public int AutoBusinessHour { get; set; }

        /// <summary>
        /// Автоматически изменять дневную смену на ... минут (не знаю ...),
        /// время текущей смены на текущим смещением AutoBusinessChange.
        /// Может быть отрицательным?
        /// </summary>
        [XmlElement(ElementName = "AutoBusinessMinute")]
        public int AutoBusinessMinute { get; set; }
    }
}
