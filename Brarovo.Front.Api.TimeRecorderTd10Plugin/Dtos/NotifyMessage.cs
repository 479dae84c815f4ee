/*
 * Two serializable message shapes: a response with a typed message kind and its text, and a
 * request naming a terminal by Guid.
 */
using System;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    [Serializable]
    public class NotifyMessageResponse
    {
        //Выходное сообщение
        public EnumNotifyMessageType MessageType { get; set; }

        public string Message { get; set; }
    }

    [Serializable]
    public class NotifyMessageRequest
    {
        public Guid TerminalId { get; set; }
    }
}
