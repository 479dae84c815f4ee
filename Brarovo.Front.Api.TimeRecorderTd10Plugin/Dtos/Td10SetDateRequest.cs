/*
 * Builds the SetDate request, which sends a date and a time with seconds, taken from the local
 * clock, a DateTime or a six-part tuple.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    [Serializable]
    [XmlRoot(ElementName = "TD10Request")]
    public class Td10SetDateRequest : Td10Request
    {
        [XmlElement(ElementName = "Date")]
        public Date Date { get; set; }

        [XmlElement(ElementName = "Time")]
        public Time Time { get; set; }

        public Td10SetDateRequest() : base(EnumTd10Command.SetDate)
        {
            // The local time is read once, so all six fields come from one instant. Second is set,
            // so ShouldSerializeSecond emits it.
            var dt = DateTime.Now;
            Date = new Date() { Day = dt.Day, Month = dt.Month, Year = dt.Year };
            Time = new Time() { Hour = dt.Hour, Minute = dt.Minute, Second = dt.Second };
        }
        public Td10SetDateRequest(DateTime dt) : base(EnumTd10Command.SetDate)
        {
            Date = new Date() { Day = dt.Day, Month = dt.Month, Year = dt.Year };
            Time = new Time() { Hour = dt.Hour, Minute = dt.Minute, Second = dt.Second };
        }
        /// <summary>
        /// Tuple parts are copied unchecked, so (2023, 12, 31, 23, 59, 5) gives Day 31, Hour 23,
        /// Second 5, and impossible values pass through too.
        /// </summary>
        public Td10SetDateRequest((int Year, int Month, int Day, int Hour, int Minute, int Second) dt) : base(EnumTd10Command.SetDate)
        {
            Date = new Date() { Day = dt.Day, Month = dt.Month, Year = dt.Year };
            Time = new Time() { Hour = dt.Hour, Minute = dt.Minute, Second = dt.Second };
        }
    }

}
