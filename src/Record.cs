/*
 * Base for each stored entry, holding its client, UTC time and type label, plus the int codes that
 * head each network payload. The order of the enum members fixes those codes.
 */
using System;

namespace NetLoggerLib
{
    public abstract class Record
    {
        public readonly ClientInfo ClientInfo;
        public readonly DateTime Time;
        public string LogType { get; protected set; }

        public Record(ClientInfo clientInfo, DateTime time)
        {
            this.ClientInfo = clientInfo;
            this.Time = time;
        }

        public abstract string Format(bool full);
    }

    public enum MessageType
    {
        InitResponse = 0,
        LogRequest,
        ErrorRequest,
        MessageSendedRequest,
        MessageReceivedRequest,
        NewFrameRequest,
        FrameLogRequest,
        EnableFrameLogResponse,
    }

}
