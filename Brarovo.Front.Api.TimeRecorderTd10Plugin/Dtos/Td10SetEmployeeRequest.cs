/*
 * Builds the SetEmployee request, which sends one employee record: card, name, group, admin and
 * lock states, a lock date and four text lines.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Добавить пользователя.
    /// </summary>
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10SetEmployeeRequest : Td10Request
    {
        /// <summary>
        /// Работник.
        /// </summary>
        [XmlElement(ElementName = "Employee")]
        public Employee Employee { get; set; }

        public Td10SetEmployeeRequest() : base(EnumTd10Command.SetEmployee) { }
        /// <param name="cardId">Может быть только 8-zначным числом.</param>
        public Td10SetEmployeeRequest(string name, int cardId, int groupId, EnumAdminState adminState, EnumUserLockedState userState, string header = "", string text1 = "", string text2 = "", string text3 = "") : this()
        {
            // The lock date is twenty years from now at 00:00. Second stays null, so only Hour and
            // Minute are serialized.
            DateTime dt = DateTime.Now.AddYears(20);
            // Card ids are zero-padded to at least three digits, so 7 becomes "007" and 12345
            // stays "12345". Null strings become empty and the others go through SubStr. When
            // serialized, TextInfo cuts Header to 10 characters and the lines to 12, 12 and 13.
            Employee = new Employee()
            {
                CardId = cardId.ToString("000"),
                Name = name?.SubStr(16) ?? string.Empty,
                GroupId = groupId,
                Admin = adminState,
                State = userState,
                Locked = new Locked() { Date = new Date() { Day = dt.Day, Month = dt.Month, Year = dt.Year }, Time = new Time() { Hour = 0, Minute = 0 } },
                TextInfo = new TextInfo()
                {
                    Header = header?.SubStr(20) ?? string.Empty,
                    Line1 = text1?.SubStr(20) ?? string.Empty,
                    Line2 = text2?.SubStr(20) ?? string.Empty,
                    Line3 = text3?.SubStr(20) ?? string.Empty
                },
            };
        }
    }
}
