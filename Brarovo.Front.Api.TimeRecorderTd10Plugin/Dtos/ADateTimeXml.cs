/*
 * Base for XML elements that hold a Date and a Time child; a derived class can fill both from a
 * DateTime, and GetDateTime turns them back into a DateTime.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Дата/время xml-элемента.
    /// </summary>
    public abstract class ADateTimeXml
    {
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

        protected ADateTimeXml() { }
        /// <summary>
        /// A null argument leaves Date and Time null. Seconds are not copied, so 10:15:42 becomes
        /// Hour 10, Minute 15.
        /// </summary>
        protected ADateTimeXml(DateTime? dateTime = null)
        {
            if (dateTime != null)
            {
                Date = new Date() { Year = dateTime.Value.Year, Month = dateTime.Value.Month, Day = dateTime.Value.Day };
                Time = new Time() { Hour = dateTime.Value.Hour, Minute = dateTime.Value.Minute };
            }
        }

        public virtual DateTime? GetDateTime()
        {
            DateTime? d = null;
            // A missing Date, a year up to 1999, or a zero month or day gives null. Missing Time
            // parts count as 0.
            if (Date != null && Date.Year > 1999 && Date.Month > 0 && Date.Day > 0)
            {
                d = new DateTime(Date.Year, Date.Month, Date.Day, Time?.Hour ?? 0, Time?.Minute ?? 0, Time?.Second ?? 0);
            }
            return d;
        }
    }
}
