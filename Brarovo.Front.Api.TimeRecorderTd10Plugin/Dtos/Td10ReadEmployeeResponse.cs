using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Ответ чтения пользователей.
    /// </summary>
    [XmlRoot(ElementName = "TD10Response")]
    public class Td10ReadEmployeeResponse : Td10Response
    {
        /// <summary>
        /// Кол-во пользователей.
        /// </summary>
        [XmlElement(ElementName = "Amount")]
        public int Amount { get; set; }

        /// <summary>
        /// Если &lt; 0, то ответ обрезан, и надо спрашивать дальше, передавая More в запросе.
        /// Если &gt;= 0, то пробегись по ответам со стартом More, своей ненычайно длинной командой REQUEST+READ&amp;TYPE=«Employee».
        /// </summary>
        [XmlIgnore]
        public EnumMoreState More { get; set; }

        /// <summary>
        /// Если &lt; 0, то ответ обрезан, и надо спрашивать дальше, передавая More в запросе.
        /// Если &gt;= 0, то пробегись по ответам со стартом More, своей ненычайно длинной командой REQUEST+READ&amp;TYPE=«Employee».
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
                // The cast keeps codes that have no named enum member.
                More = (EnumMoreState)value;
            }
        }

        /// <summary>
        /// Работники.
        /// </summary>
        [XmlElement(ElementName = "Employee")]
        public EmployeeList Employee { get; set; }
    }

    /// <summary>
    /// Отдельный контейнер(?) работников.
    /// </summary>
    [XmlRoot(ElementName = "Employee")]
    public class EmployeeList
    {
        /// <summary>
        /// Работники.
        /// </summary>
        [XmlElement(ElementName = "EmployeeIndex")]
        public List<EmployeeIndex> EmployeeIndex { get; set; }
    }

    /// <summary>
    /// Описание работника с номером позиции в текущей порции.
    /// </summary>
    [XmlRoot(ElementName = "EmployeeIndex")]
    public class EmployeeIndex : Employee
    {
        /// <summary>
        /// Порядковый номер записи. Начинается с 0.
        /// </summary>
        [XmlAttribute(AttributeName = "No")]
        public int No { get; set; }
    }
}
