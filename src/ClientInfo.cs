/*
 * Holds the server-side state for one connected logging client: its connection, id, a growing list
 * of all logged records and a pair of frame-log lists. Each Add method stamps a record with the
 * current UTC time and this client, appends it and returns it so the caller can pass it on to
 * listeners. Frame logs go to FrameLogBag until NewFrame swaps the lists, so CurrentFrameLogBag
 * shows the last completed frame while the next one fills. The Record subclasses below produce the
 * text for each entry through Format, with a short form and a full form that adds the log type or
 * message id.
 */
using System;
using System.Collections.Generic;

namespace NetLoggerLib
{
    public class ClientInfo
    {
        public readonly Lidgren.Network.NetConnection Connection;
        public readonly int ClientId;
        /// <summary>
        /// Readonly fixes only the list reference, not its contents. Records are appended for the
        /// life of the client and never removed here.
        /// </summary>
        public readonly List<Record> LogRecordBag = new List<Record>();

        public List<LogRecord> FrameLogBag = new List<LogRecord>();
        public List<LogRecord> CurrentFrameLogBag = new List<LogRecord>();
        /// <summary>
        /// Set only by NewFrame. Before the first call it holds default(DateTime), so
        /// GetFrameLogUpdateTimeSpan returns a very large span.
        /// </summary>
        DateTime FrameLogUpdateTime;

        public int ErrorCount;
        public bool Connected;

        public ClientInfo(Lidgren.Network.NetConnection connection, int clientId)
        {
            this.Connection = connection;
            this.ClientId = clientId;
            this.Connected = true;

            
        }

        public LogRecord AddLog(string logType, string text)
        {
            LogRecord record = new LogRecord(logType, text, this, DateTime.UtcNow);
            LogRecordBag.Add(record);
            return record;
        }

        public ErrorRecord AddError(string logType, string text)
        {
            // Incremented before the record is stored. The count is kept alongside the records and
            // is never reset here.
            ErrorCount++;
            ErrorRecord record = new ErrorRecord(logType, text, this, DateTime.UtcNow);
            LogRecordBag.Add(record);
            return record;
        }

        public MessageSendedRecord AddMessageSended(int messageId, string logType, string text)
        {
            MessageSendedRecord record = new MessageSendedRecord(messageId, logType, text, this, DateTime.UtcNow);
            LogRecordBag.Add(record);
            return record;
        }

        public MessageReceivedRecord AddMessageReceived(int messageId)
        {
            MessageReceivedRecord record = new MessageReceivedRecord(messageId, this, DateTime.UtcNow);
            LogRecordBag.Add(record);
            return record;
        }

        public LogRecord AddFrameLog(string logType, string text)
        {
            LogRecord record = new LogRecord(logType, text, this,DateTime.UtcNow);
            FrameLogBag.Add(record);
            return record;
        }

        /// <summary>
        /// Double-buffer swap. The list that was being filled becomes CurrentFrameLogBag, and the
        /// previous current list is cleared and reused for the new frame. For example, with logs A
        /// and B in FrameLogBag, after the call CurrentFrameLogBag holds A and B and FrameLogBag is
        /// empty.
        /// </summary>
        public void NewFrame()
        {
            var bag = CurrentFrameLogBag;
            bag.Clear();
            CurrentFrameLogBag = FrameLogBag;
            FrameLogBag = bag;
            FrameLogUpdateTime = DateTime.UtcNow;
        }

        public TimeSpan GetFrameLogUpdateTimeSpan()
        {
            return DateTime.UtcNow - FrameLogUpdateTime;
        }

        public override string ToString()
        {
            if(Connected) return ClientId.ToString();
            else return ClientId.ToString() + " (disconnected)";
        }
    }

    public class ErrorRecord : Record
    {
        public readonly string Text;

        public ErrorRecord(string logType, string text, ClientInfo clientInfo, DateTime time) : base(clientInfo, time)
        {
            Text = text;
            LogType = logType;
        }

        public override string Format(bool full)
        {
            if (full) return string.Format("ERROR #{0}: {1}", LogType, Text); else return Text;
        }
    }

    public class LogRecord : Record
    {
        public readonly string Text;

        public LogRecord(string logType, string text, ClientInfo clientInfo, DateTime time) : base(clientInfo, time)
        {
            Text = text;
            LogType = logType;
        }

        public override string Format(bool full)
        {
            if(full) return string.Format("#{0}: {1}", LogType, Text); else return Text;
        }
    }

    public class MessageReceivedRecord : Record
    {
        public readonly int MessageId;

        public MessageSendedRecord ResolvedRecord;

        public MessageReceivedRecord(int messageId, ClientInfo clientInfo, DateTime time) : base(clientInfo, time)
        {
            MessageId = messageId;
        }

        public override string Format(bool full)
        {
            // The short form is only a marker, because a received record has no text of its own.
            // Its text is reached through ResolvedRecord once it is paired.
            if(full) return string.Format("received *{0}", MessageId); else return "*";
        }
    }

    public class MessageSendedRecord : Record
    {
        public readonly int MessageId;
        public readonly string Text;

        public MessageReceivedRecord ResolvedRecord;

        public MessageSendedRecord(int messageId, string logType, string text, ClientInfo clientInfo, DateTime time) : base(clientInfo, time)
        {
            MessageId = messageId;
            Text = text;
            LogType = logType;
        }

        public override string Format(bool full)
        {
            if(full) return string.Format("sended #{0} *{1}: {2}", LogType, MessageId, Text); else return Text;
        }
    }

}
