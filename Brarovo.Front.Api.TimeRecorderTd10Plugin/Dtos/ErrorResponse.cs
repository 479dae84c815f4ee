using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Описывает ответ об ошибке
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Numeric code and text describing a failed operation.
        /// </summary>
        public int ErrorCode{get;set;}
        public string ErrorMessage{get;set;}
    }
}
