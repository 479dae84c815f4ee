using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    [XmlRoot(ElementName = "Config")]
    public class Config
    {
        /// <summary>
        /// Язык.
        /// Напр.: ru.
        /// </summary>
        [XmlElement(ElementName = "Language")]
        public string Language { get; set; }

        /// <summary>
        /// Id локации.
        /// Напр.: 000000000000000000.
        /// </summary>
        [XmlElement(ElementName = "LocationId")]
        public string LocationId { get; set; }

        /// <summary>
        /// Формат даты.
        /// Напр.: DD-MM-YYYY.
        /// </summary>
        [XmlElement(ElementName = "DateFormat")]
        public string DateFormat { get; set; }

        /// <summary>
        /// Проверять ли метки?
        /// Напр.: No.
        /// </summary>
        [XmlElement(ElementName = "CheckStamp")]
        public string CheckStamp { get; set; }

        /// <summary>
        /// Яркость или контраст?
        /// Напр.: Contrast.
        /// </summary>
        [XmlElement(ElementName = "BacklightOrContrast")]
        public string BacklightOrContrast { get; set; }

        /// <summary>
        /// Минут подсветки?
        /// Напр.: 15.
        /// </summary>
        [XmlElement(ElementName = "LightOfInMinutes")]
        public int LightOfInMinutes { get; set; }

        /// <summary>
        /// Включить звук кнопок?
        /// Напр.: 0.
        /// </summary>
        [XmlElement(ElementName = "ButtonBeep")]
        public int ButtonBeep { get; set; }

        /// <summary>
        /// Отключить кнопки?
        /// Напр.: 0.
        /// </summary>
        [XmlElement(ElementName = "ButtonBreakDisable")]
        public int ButtonBreakDisable { get; set; }

        /// <summary>
        /// Явно прописанные настройки RFID-считывателя.
        /// </summary>
        [XmlElement(ElementName = "IDReader")]
        public IDReader IDReader { get; set; }

        /// <summary>
        /// Показывать ли записи? Значения: All(?), No, Last(?).
        /// Напр.: No.
        /// </summary>
        [XmlElement(ElementName = "ShowStamps")]
        public string ShowStamps { get; set; }
    }

    /// <summary>
    /// RFID-считыватель.
    /// </summary>
    [XmlRoot(ElementName = "IDReader")]
    public class IDReader
    {
        /// <summary>
        /// Включить магнитную карту?
        /// 1-8-значный номер таймера или RFID-карты.
        /// Напр.: 1.
        /// </summary>
        [XmlElement(ElementName = "MagneticCard")]
        public int MagneticCard { get; set; }

        /// <summary>
        /// Включить сканер отпечатков?
        /// 1-8-значный номер таймера или RFID-карты.
        /// Напр.: 1.
        /// </summary>
        [XmlElement(ElementName = "Fingerprint")]
        public int Fingerprint { get; set; }

        /// <summary>
        /// Разрешить ручной ввод?
        /// 1-8-значный номер таймера или RFID-карты.
        /// Напр.: 1.
        /// </summary>
        [XmlElement(ElementName = "ManualInput")]
        public int ManualInput { get; set; }
    }

    /// <summary>
    /// Device state as the device reports it. Both values travel as enum member value strings.
    /// </summary>
    [XmlRoot(ElementName = "State", IsNullable = true)]
    public class State
    {
        /// <summary>
        /// Parsed form of the Locked element.
        /// </summary>
        [XmlIgnore]
        public EnumLockedState Locked { get; set; }
        /// <summary>
        /// Состояние устройства: заблокирован или нет?
        /// </summary>
        [XmlElement(ElementName = "Locked")]
        public string LegacyLocked
        {
            get
            {
                return PluginHelpers.GetEnumMemberValue<EnumLockedState>(this.Locked);
            }
            set
            {
                this.Locked = PluginHelpers.EnumMemberValueToEnum<EnumLockedState>(value);
            }
        }

        /// <summary>
        /// Parsed form of the Stamps element.
        /// </summary>
        [XmlIgnore]
        public EnumStampsState Stamps { get; set; }
        /// <summary>
        /// Состояние записей устройства.
        /// </summary>
        [XmlElement(ElementName = "Stamps")]
        public string LegacyStamps
        {
            get
            {
                return PluginHelpers.GetEnumMemberValue<EnumStampsState>(this.Stamps);
            }
            set
            {
                this.Stamps = PluginHelpers.EnumMemberValueToEnum<EnumStampsState>(value);
            }
        }
    }

    /// <summary>
    /// Calendar date as separate numeric fields, with no range check.
    /// </summary>
    [XmlRoot(ElementName = "Date", IsNullable = true)]
    public class Date
    {
        /// <summary>
        /// Год.
        /// Напр.: 2023.
        /// </summary>
        [XmlElement(ElementName = "Year")]
        public int Year { get; set; }

        /// <summary>
        /// Месяц.
        /// Напр.: 12.
        /// </summary>
        [XmlElement(ElementName = "Month")]
        public int Month { get; set; }

        /// <summary>
        /// День.
        /// Напр.: 31.
        /// </summary>
        [XmlElement(ElementName = "Day")]
        public int Day { get; set; }
    }

    /// <summary>
    /// Time of day. Second is optional.
    /// </summary>
    [XmlRoot(ElementName = "Time", IsNullable = true)]
    public class Time
    {
        /// <summary>
        /// Час.
        /// Напр.: 23.
        /// </summary>
        [XmlElement(ElementName = "Hour")]
        public int Hour { get; set; }

        /// <summary>
        /// Минута.
        /// Напр.: 59.
        /// </summary>
        [XmlElement(ElementName = "Minute")]
        public int Minute { get; set; }

        /// <summary>
        /// Секунда.
        /// Напр.: 59.
        /// </summary>
        /// <remarks>
        /// Можно передавать.
        /// </remarks>
        [XmlElement(ElementName = "Second", IsNullable = true)]
        public int? Second { get; set; }

        /// <summary>
        /// XmlSerializer convention: when Second is null the element is left out, so hour and
        /// minute alone are sent.
        /// </summary>
        public bool ShouldSerializeSecond()
        {
            return Second.HasValue;
        }
    }

    [XmlRoot(ElementName = "TextInfo")]
    public class TextInfo
    {
        [XmlIgnore]
        public string Header { get; set; }
        /// <summary>
        /// Заголовок.
        /// Максимальная длина 10 символов.
        /// </summary>
        [XmlElement(ElementName = "Header")]
        public string LegacyHeader
        {
            get
            {
                // A null or empty Header is written as an empty string.
                string s = string.Empty;
                if (!string.IsNullOrEmpty(Header))
                {
                    // Longer text is cut to 10 characters, e.g. "ABCDEFGHIJKL" becomes
                    // "ABCDEFGHIJ".
                    s = Header.Length > 10 ? Header.Substring(0, 10) : Header;
                }
                return s;
            }
            set
            {
                Header = value;
            }
        }

        [XmlIgnore]
        public string Line1 { get; set; }
        /// <summary>
        /// Строка 1.
        /// Максимальная длина 12 символов.
        /// </summary>
        [XmlElement(ElementName = "Line1")]
        public string LegacyLine1
        {
            get
            {
                string s = string.Empty;
                if (!string.IsNullOrEmpty(Line1))
                {
                    // Cut to 12 characters on output. The stored Line1 keeps its full text.
                    s = Line1.Length > 12 ? Line1.Substring(0, 12) : Line1;
                }
                return s;
            }
            set
            {
                Line1 = value;
            }
        }

        [XmlIgnore]
        public string Line2 { get; set; }
        /// <summary>
        /// Строка 2.
        /// Максимальная длина 12 символов.
        /// </summary>
        [XmlElement(ElementName = "Line2")]
        public string LegacyLine2
        {
            get
            {
                string s = string.Empty;
                if (!string.IsNullOrEmpty(Line2))
                {
                    // Cut to 12 characters on output. The stored Line2 keeps its full text.
                    s = Line2.Length > 12 ? Line2.Substring(0, 12) : Line2;
                }
                return s;
            }
            set
            {
                Line2 = value;
            }
        }

        [XmlIgnore]
        public string Line3 { get; set; }
        /// <summary>
        /// Строка 3.
        /// Максимальная длина 13 символов.
        /// </summary>
        [XmlElement(ElementName = "Line3")]
        public string LegacyLine3
        {
            get
            {
                string s = string.Empty;
                if (!string.IsNullOrEmpty(Line3))
                {
                    // Cut to 13 characters on output. The stored Line3 keeps its full text.
                    s = Line3.Length > 13 ? Line3.Substring(0, 13) : Line3;
                }
                return s;
            }
            set
            {
                Line3 = value;
            }
        }
    }

    /// <summary>
    /// Lock date and time of an employee. It reuses the Date and Time handling of ADateTimeXml.
    /// </summary>
    [XmlRoot(ElementName = "Locked")]
    public class Locked : ADateTimeXml { }

    [XmlRoot(ElementName = "Employee")]
    public class Employee
    {
        /// <summary>
        /// Номер карточки.
        /// </summary>
        [XmlElement(ElementName = "CardId")]
        public string CardId { get; set; }

        /// <summary>
        /// Имя.
        /// </summary>
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Offline группа.
        /// </summary>
        [XmlElement(ElementName = "GroupId")]
        public int GroupId { get; set; }

        /// <summary>
        /// Parsed form of the Admin element.
        /// </summary>
        [XmlIgnore]
        public EnumAdminState Admin { get; set; }
        /// <summary>
        /// Является ли администратором?
        /// Напр.: 0.
        /// </summary>
        [XmlElement(ElementName = "Admin")]
        public string LegacyAdmin
        {
            get
            {
                return PluginHelpers.GetEnumMemberValue<EnumAdminState>(Admin);
            }
            set
            {
                Admin = PluginHelpers.EnumMemberValueToEnum<EnumAdminState>(value);
            }
        }

        /// <summary>
        /// Текстовое инфо.
        /// </summary>
        [XmlElement(ElementName = "TextInfo")]
        public TextInfo TextInfo { get; set; }

        /// <summary>
        /// Parsed form of the State element.
        /// </summary>
        [XmlIgnore]
        public EnumUserLockedState State { get; set; }
        /// <summary>
        /// Статус.
        /// </summary>
        [XmlElement(ElementName = "State")]
        public string LegacyState
        {
            get
            {
                return PluginHelpers.GetEnumMemberValue<EnumUserLockedState>(this.State);
            }
            set
            {
                this.State = PluginHelpers.EnumMemberValueToEnum<EnumUserLockedState>(value);
            }
        }

        /// <summary>
        /// Блокировка - установить в дату, меньшую текущей, чтобы обеспечить разблокировку. 
        /// </summary>
        [XmlElement(ElementName = "Locked")]
        public Locked Locked { get; set; }
    }

    /// <summary>
    /// Удалить пользователя.
    /// </summary>
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10DeleteEmployeeRequest : Td10Request
    {
        /// <summary>
        /// Работник.
        /// </summary>
        [XmlElement(ElementName = "Employee")]
        public EmployeeCard Employee { get; set; }

        /// <summary>
        /// Parameterless constructor used by XmlSerializer. It fixes the DeleteEmployee command.
        /// </summary>
        public Td10DeleteEmployeeRequest() : base(EnumTd10Command.DeleteEmployee) { }
        public Td10DeleteEmployeeRequest(int cardId) : this()
        {
            // The card number is written without padding, e.g. 7 gives "7", unlike the "000"
            // format used when adding an employee.
            Employee = new EmployeeCard() { CardId = cardId.ToString() };
        }
    }

    /// <summary>
    /// Holds only CardId, so a delete request carries no other employee data.
    /// </summary>
    [XmlRoot(ElementName = "Employee")]
    public class EmployeeCard
    {
        /// <summary>
        /// Номер карточки.
        /// </summary>
        [XmlElement(ElementName = "CardId")]
        public string CardId { get; set; }
    }

    /// <summary>
    /// Версия.
    /// </summary>
    [XmlRoot(ElementName = "Version")]
    public class Version
    {
        /// <summary>
        /// Версия?
        /// Напр.: 3.8.
        /// </summary>
        [XmlElement(ElementName = "TD10")]
        public string TD10 { get; set; }

        /// <summary>
        /// Reader?
        /// Напр.: 1.5.
        /// </summary>
        [XmlElement(ElementName = "Reader")]
        public string Reader { get; set; }

        /// <summary>
        /// Серийный номер?
        /// </summary>
        [XmlElement(ElementName = "SerialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// Дата?
        /// Напр.: Aug  1 2023 14:39:49.
        /// </summary>
        [XmlElement(ElementName = "Date")]
        public string Date { get; set; }

        /// <summary>
        /// Maps the TD10ISAPI element of the version response.
        /// </summary>
        [XmlElement(ElementName = "TD10ISAPI")]
        public string TD10ISAPI { get; set; }
    }
}
