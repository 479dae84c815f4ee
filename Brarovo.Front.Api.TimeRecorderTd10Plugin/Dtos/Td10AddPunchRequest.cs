/*
 * Builds the AddPunch request, whose Stamp element describes one punch for a card: its state,
 * unique id, and in and out times.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Добавить событие.
    /// </summary>
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10AddPunchRequest : Td10Request
    {
        /// <summary>
        /// Событие.
        /// </summary>
        [XmlElement(ElementName = "Stamp")]
        public StampIndex Stamp;

        public Td10AddPunchRequest() : base(EnumTd10Command.AddPunch) { }
        public Td10AddPunchRequest(int cardId, EnumStampIndexState state, DateTime? inDate, DateTime? outDate, UInt64 uniqueId = 0) : this()
        {
            // No is set to -1000 because its getter reads a nullable backing field and throws when
            // it is unset. Null dates leave In and Out with null Date and Time, and card 42
            // becomes "42".
            Stamp = new StampIndex()
            {
                CardId = $"{cardId}",
                State = state,
                UniqueId = uniqueId,
                In = new InDateTime(inDate),
                Out = new OutDateTime(outDate),
                No = -1000
            };
        }
    }
}
