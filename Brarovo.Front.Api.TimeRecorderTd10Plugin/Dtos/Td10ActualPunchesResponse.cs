using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Ответ чтения событий.
    /// </summary>
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10ActualPunchesResponse : Td10Response
    {
        /// <summary>
        /// Количество событий в текущем ответе. Максимум 1000(?).
        /// </summary>
        [XmlElement(ElementName = "Amount")]
        public int Amount { get; set; }

        /// <summary>
        /// Если &lt; 0, то ответ обрезан, и надо спрашивать дальше, передавая More в запросе.
        /// Если &gt;= 0, то пробегись по ответам со стартом More, своей ненычайно длинной командой REQUEST+READSTAMPS. 
        /// </summary>
        [XmlIgnore]
        public EnumMoreState More { get; set; }

        /// <summary>
        /// Если &lt; 0, то ответ обрезан, и надо спрашивать дальше, передавая More в запросе.
        /// Если &gt;= 0, то пробегись по ответам со стартом More, своей ненычайно длинной командой REQUEST+READSTAMPS. 
        /// </summary>
        [XmlElement(ElementName = "More")]
        public int LegacyMore
        {
            // The serializer reads and writes this int. More holds the same value as an enum.
            get
            {
                return (int)More;
            }
            set
            {
                // The cast accepts any int, so a code with no named enum member still keeps its
                // number.
                More = (EnumMoreState)value;
            }
        }

        /// <summary>
        /// Состояния.
        /// </summary>
        [XmlElement(ElementName = "Stamps")]
        public Stamps Stamps { get; set; }
    }

    /// <summary>
    /// Список состояний.
    /// </summary>
    [XmlRoot(ElementName = "Stamps")]
    public class Stamps
    {
        /// <summary>
        /// Список состояний.
        /// </summary>
        [XmlElement(ElementName = "StampIndex")]
        public List<StampIndex> StampIndex { get; set; }
    }

    /// <summary>
    /// Состояние.
    /// </summary>
    /// <remarks>
    /// Удаление/изменение через запросы указанная No теряет смысл, считается в теле ответа отдачи, пригодится только для удаления модуля.
    /// Уникальность id обеспечивается добавлением данных тормозами.
    /// Даты In.Date.Month и Out.Date.Month, которые run-time-box устанавливает при удалении, не игнорируются.
    /// </remarks>
    public class StampIndex
    {
        /// <summary>
        /// Stays null until No is assigned. Reading No before that throws
        /// InvalidOperationException.
        /// </summary>
        private int? _no;

        /// <summary>
        /// Номер карточки.
        /// </summary>
        [XmlElement(ElementName = "CardId")]
        public string CardId { get; set; }

        /// <summary>
        /// Состояние.
        /// См. запрос var stateValues=['in_buzzer','in_before_transfer','breakoff','breakoff_start','breakoff_finish','breakoff_start_finish',
        ///'in_fact_fingerprint','paid_breakoff','out_work_time','out_fact_fingerprint','in_work_time','out_fact_fingerprint_late','in_fact_fingerprint_err','in_time_off',
        ///'in_manual','out_time_off','out_manual','manual_breakoff_finish_without_till','manual_breakoff_start_without_till','in','out'];
        /// </summary>
        [XmlIgnore]
        public EnumStampIndexState State { get; set; }
        /// <summary>
        /// On the wire the state is the enum member's value string. State holds the parsed enum.
        /// </summary>
        [XmlElement(ElementName = "State")]
        public string LegacyState
        {
            get
            {
                // Converts the enum to its member value string for the XML.
                return PluginHelpers.GetEnumMemberValue<EnumStampIndexState>(this.State);
            }
            set
            {
                // Parses the incoming string back to the enum.
                this.State = PluginHelpers.EnumMemberValueToEnum<EnumStampIndexState>(value);
            }
        }

        /// <summary>
        /// Уникальный Id - не то что надо?
        /// </summary>
        [XmlElement(ElementName = "UniqueId")]
        public ulong UniqueId { get; set; }

        /// <summary>
        /// Дата/время прихода.
        /// </summary>
        [XmlElement(ElementName = "In")]
        public InDateTime In { get; set; }

        /// <summary>
        /// Дата/время ухода.
        /// </summary>
        [XmlElement(ElementName = "Out")]
        public OutDateTime Out { get; set; }

        /// <summary>
        /// Порядковый номер записи. Начинается с 0.
        /// </summary>
        [XmlAttribute(AttributeName = "No")]
        public int No 
        {
            // Throws when _no was never set, including after deserializing a stamp without a No
            // attribute.
            get { return _no.Value; } 
            // Any int is stored, including -1000 from new punch requests.
            set { _no = value; } 
        }

        /// <summary>
        /// Указывает, были ли обновлены сведения
        /// </summary>
        public bool LastUpdatedSpecified => _no.HasValue || _no.GetValueOrDefault() == -1000;

        //пир некотором условии даже состояние
        [XmlText]
        public string Text { get; set; }
    }
    
    /// <summary>
    /// Дата/время прихода.
    /// </summary>
    [XmlRoot(ElementName = "In")]
    public class InDateTime : ADateTimeXml
    {
        /// <summary>
        /// Parameterless constructor used by XmlSerializer.
        /// </summary>
        public InDateTime() { }
        /// <summary>
        /// Passing null gives an In element with no Date or Time.
        /// </summary>
        public InDateTime(DateTime? dateTime = null) : base(dateTime) { }
    }

    /// <summary>
    /// Дата/время ухода.
    /// </summary>
    [XmlRoot(ElementName = "Out")]
    public class OutDateTime : ADateTimeXml
    {
        /// <summary>
        /// Parameterless constructor used by XmlSerializer.
        /// </summary>
        public OutDateTime() { }
        /// <summary>
        /// Passing null gives an Out element with no Date or Time.
        /// </summary>
        public OutDateTime(DateTime? dateTime = null) : base(dateTime) { }
    }
}
