/*
 * Game-side logging client that finds a server on the local network, connects, and sends log,
 * error, frame and message-trace entries to it. Init broadcasts a discovery request, a
 * DiscoveryResponse triggers Connect, and the server's InitResponse supplies the client id and
 * moves the client from waiting to initialised. Calls made while waiting are queued in
 * MessageQueue and flushed in order once InitResponse arrives; after that each call is sent at
 * once, reliably and in order. Incoming messages are read by the registered callback or by polling
 * in Update, which also abandons discovery after three seconds.
 */
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetLoggerLib
{
    public class NetLoggerClient : Lidgren.Network.NetClient
    {
        public interface IListener
        {
            void Log(int offset, string text);
            void OnInit(int clientId);
            void OnInitError();
        }

        IListener Listener;

        private System.DateTime RequestTime;
        /// <summary>
        /// WaitForInit and Inited gate every send method. While neither is true, calls are silently
        /// dropped rather than queued.
        /// </summary>
        private bool WaitForInit;
        private bool Inited;
        private int ClientId;
        private int CurrentMessageId;
        /// <summary>
        /// False until the server sends EnableFrameLogResponse. NewFrame and FrameLog calls made
        /// before that are dropped, not queued.
        /// </summary>
        private bool EnableFrameLog;

        Queue<NetOutgoingMessage> MessageQueue = new Queue<NetOutgoingMessage>();

        public NetLoggerClient(NetPeerConfiguration config, bool useSychContext, IListener listener) : base(config)
        {
            Listener = listener;
            // Lidgren invokes GotMessage(object) as messages arrive, so messages are read both
            // there and in Update.
            if (useSychContext) RegisterReceivedCallback(GotMessage);
        }

        public static NetLoggerClient CreateAndStart(bool useSynchContext, IListener listener)
        {
            NetLoggerClient c = new NetLoggerClient(ClientConfig(), useSynchContext, listener);
            c.Start();
            return c;
        }

        public static NetPeerConfiguration ClientConfig()
        {
            NetPeerConfiguration config = new NetPeerConfiguration(NetLoggerHelper.ServerName);
            config.EnableMessageType(NetIncomingMessageType.DiscoveryResponse);
            config.EnableMessageType(NetIncomingMessageType.Data);
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);

            return config;
        }

        public void Init()
        {
            // RequestTime starts the three-second window that Update checks.
            DiscoverLocalPeers(NetLoggerHelper.ServerPort);
            WaitForInit = true;
            RequestTime = DateTime.UtcNow;
        }

        public void Update()
        {

            if (Inited || WaitForInit)
            {
                NetIncomingMessage msg;
                while ((msg = ReadMessage()) != null)
                    GotMessage(msg);
            }

            if (WaitForInit)
            {
                // The timeout applies only while waiting. InitResponse clears WaitForInit, so a
                // slow but successful init stops this check. After a failure both flags are false,
                // so later log calls are ignored.
                if ((DateTime.UtcNow - RequestTime).TotalSeconds > 3)
                {
                    Listener.OnInitError();
                    WaitForInit = false;
                    Inited = false;
                    Shutdown("no server found");
                }
            }


        }

        public void Log(string logType, string text)
        {
            if (WaitForInit || Inited)
            {
                NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.LogRequest);
                msg.Write(logType);
                msg.Write(text);
                SendMessage(msg);
            }
        }

        public void Error(string logType, string text)
        {
            if (WaitForInit || Inited)
            {
                NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.ErrorRequest);
                msg.Write(logType);
                msg.Write(text);
                SendMessage(msg);
            }
        }

        public void NewFrame()
        {
            if (WaitForInit || Inited)
            {
                if (EnableFrameLog)
                {
                    NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.NewFrameRequest);
                    SendMessage(msg);
                }
            }
        }

        public void FrameLog(string logType, string text)
        {
            if (WaitForInit || Inited)
            {
                if (EnableFrameLog)
                {
                    NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.FrameLogRequest);
                    msg.Write(logType);
                    msg.Write(text);
                    SendMessage(msg);
                }
            }
        }


        public int MessageSended(string logType, string text)
        {
            if (WaitForInit || Inited)
            {
                // Before InitResponse arrives, ClientId is still 0, so an id generated while
                // waiting is just the counter, e.g. 1. With client id 12345 and counter 1, the id
                // is 123450001.
                int messageId = NetLoggerHelper.GenerateMessageId(ClientId, ref CurrentMessageId);

                NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.MessageSendedRequest);
                msg.Write(messageId);
                msg.Write(logType);
                msg.Write(text);
                SendMessage(msg);
                return messageId;
            }
            // 0 means nothing was sent because the client is neither waiting nor initialised.
            return 0;
        }

        public void MessageReseived(int messageId)
        {
            if (WaitForInit || Inited)
            {
                NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.MessageReceivedRequest);
                msg.Write(messageId);
                SendMessage(msg);
            }
        }

        /// <summary>
        /// Every message passes through the queue, so earlier queued messages go out before this
        /// one once sending is possible.
        /// </summary>
        private void SendMessage(NetOutgoingMessage msg)
        {
            MessageQueue.Enqueue(msg);
            if (Inited)
            {
                while (MessageQueue.Any())
                {
                    base.SendMessage(MessageQueue.Dequeue(), NetDeliveryMethod.ReliableOrdered);
                }
            }
        }

        void GotMessage(object peer)
        {
            // The callback reads a single message per invocation. ReadMessage returns null when
            // nothing is pending.
            NetIncomingMessage inc = ReadMessage();
            if (inc != null) GotMessage(inc);
        }

        void GotMessage(NetIncomingMessage msg)
        {
            Listener.Log(0, "<" + msg.MessageType + ">");
            switch (msg.MessageType)
            {
                // server just told us his IP/port, let us connect!
                case NetIncomingMessageType.DiscoveryResponse:
                    Listener.Log(1, "Found server at " + msg.SenderEndPoint + " response: " + msg.ReadString());
                    // Connecting to the responder starts the handshake. The server then assigns an
                    // id and replies with InitResponse, which ReadData handles.
                    Connect(msg.SenderEndPoint);
                    break;
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    Listener.Log(1, "System: " + msg.ReadString());
                    break;
                // server send as message
                case NetIncomingMessageType.Data:
                    ReadData(msg);
                    break;
                // connection status change
                case NetIncomingMessageType.StatusChanged:
                    Listener.Log(1, msg.SenderConnection.Status.ToString());
                    switch (msg.SenderConnection.Status)
                    {
                        case NetConnectionStatus.Disconnected:
                            break;
                    }
                    break;
                default:
                    Listener.Log(1, "Unhandled type: " + msg.MessageType);
                    break;
            }
            // Returns the message to Lidgren's pool, so msg must not be used after this.
            Recycle(msg);
        }

        public void ReadData(NetIncomingMessage msg)
        {
            // Every data payload starts with the int32 MessageType written by
            // NetLoggerHelper.CreateMessage or by the server. The fields that follow must be read
            // in the order they were written.
            MessageType type = (MessageType)msg.ReadInt32();
            Listener.Log(1, "[" + type + "]");
            switch (type)
            {
                case MessageType.InitResponse:
                    int clientId = msg.ReadInt32();
                    Listener.Log(2, "clientId: " + clientId);
                    ClientId = clientId;
                    Listener.OnInit(ClientId);
                    WaitForInit = false;
                    Inited = true;
                    // Flushes everything logged while waiting, in call order, now that Inited lets
                    // SendMessage send directly.
                    while (MessageQueue.Any())
                        base.SendMessage(MessageQueue.Dequeue(), NetDeliveryMethod.ReliableOrdered);
                    break;
               case MessageType.EnableFrameLogResponse:
                    EnableFrameLog = msg.ReadBoolean();
                    break;
            }

        }
    }
}
