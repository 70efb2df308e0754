/*
 * Logging server that answers discovery requests, registers each connecting client, and turns
 * incoming data messages into records on that client's ClientInfo. Lidgren calls GotMessage for
 * each arrival; data goes to ReadData, which dispatches on the leading MessageType and notifies
 * the listener. Sent and received message-trace records from all clients are paired by message id
 * in Resolve, so a receipt logged before its send waits in UnresolvedMessageReceivedList.
 * Disconnected clients stay in ClientInfoBag, marked as not connected, until RemoveDisconnected
 * drops them.
 */
using Lidgren.Network;
using System.Collections.Generic;
using System.Linq;

namespace NetLoggerLib
{
    public class NetLoggerServer : Lidgren.Network.NetServer
    {
        public interface IListener
        {
            void Log(int offset, string text);
            void UpdateClientList();
            void OnClientConnected(ClientInfo clientInfo);
            void OnNewRecord(ClientInfo clientInfo, Record record);
            void UpdateFrameLog(ClientInfo clientInfo);
        }

        IListener Listener;
        /// <summary>
        /// Collects each distinct log type seen in LogRequest messages. Only plain log entries add
        /// to it; errors, frame logs and message traces do not.
        /// </summary>
        public readonly HashSet<string> LogTypeBag = new HashSet<string>();
        public readonly Dictionary<NetConnection, ClientInfo> ClientInfoBag = new Dictionary<NetConnection, ClientInfo>();

        /// <summary>
        /// Keyed by message id across all clients. A repeated id replaces the earlier record.
        /// </summary>
        public readonly Dictionary<int, MessageSendedRecord> MessageSendedRecordBag = new Dictionary<int, MessageSendedRecord>();
        public readonly List<MessageReceivedRecord> UnresolvedMessageReceivedList = new List<MessageReceivedRecord>();

        public NetLoggerServer(NetPeerConfiguration config, IListener listener) : base(config)
        {
            Listener = listener;
            RegisterReceivedCallback(GotMessage);
        }

        public static NetLoggerServer CreateAndStart(IListener listener)
        {
            NetLoggerServer server = new NetLoggerServer(ServerConfig(), listener);
            server.Start();
            return server;
        }

        public static NetPeerConfiguration ServerConfig()
        {
            NetPeerConfiguration config = new NetPeerConfiguration(NetLoggerHelper.ServerName)
            {
                Port = NetLoggerHelper.ServerPort,
            };
            // Discovery requests must be enabled for the client's DiscoverLocalPeers broadcast to
            // reach GotMessage.
            config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
            config.MaximumConnections = 100;


            return config;
        }

        public void EnableFrameLog(ClientInfo clientInfo, bool enable)
        {
            NetOutgoingMessage msg = NetLoggerHelper.CreateMessage(this, MessageType.EnableFrameLogResponse);
            msg.Write(enable);
            // Sent on channel 0, reliably and in order. The client ignores NewFrame and FrameLog
            // calls until it receives true here.
            clientInfo.Connection.SendMessage(msg, NetDeliveryMethod.ReliableOrdered, 0);
        }

        public ClientInfo GetClient(int clientId)
        {
            // First throws InvalidOperationException when no client has that id.
            return ClientInfoBag.Values.First(clientInfo => clientInfo.ClientId == clientId);
        }

        public void RemoveDisconnected()
        {
            // ToList takes a snapshot, so entries can be removed from the dictionary while
            // iterating.
            foreach (var clientInfo in ClientInfoBag.Values.Where(clientInfo => !clientInfo.Connected).ToList())
            {
                ClientInfoBag.Remove(clientInfo.Connection);
            }

            Listener.UpdateClientList();
        }

        private void GotMessage(object peer)
        {
            NetIncomingMessage msg = ReadMessage();
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.Data:
                    ReadData(msg);
                    break;
                case NetIncomingMessageType.DiscoveryRequest:
                    Listener.Log(0, "<" + msg.MessageType + ">");
                    var response = CreateMessage();
                    response.Write("Hello");
                    // The client reads this string into its log line before it connects to the
                    // sender.
                    SendDiscoveryResponse(response, msg.SenderEndPoint);
                    break;
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    Listener.Log(0, "<" + msg.MessageType + ">");
                    Listener.Log(1, "System: " + msg.ReadString());
                    break;
                // connection status change
                case NetIncomingMessageType.StatusChanged:
                    // Only the Connected and Disconnected transitions are acted on; other statuses
                    // are ignored.
                    if(msg.SenderConnection.Status == NetConnectionStatus.Connected)
                    {
                        Listener.Log(0, "<" + msg.MessageType + ">");
                        ConnectClient(msg.SenderConnection);
                    }
                    if (msg.SenderConnection.Status == NetConnectionStatus.Disconnected)
                    {
                        Listener.Log(0, "<" + msg.MessageType + ">");
                        DisconnectClient(msg.SenderConnection);
                    }
                    break;
                default:
                    Listener.Log(0,"<" + msg.MessageType + ">");
                    Listener.Log(1, "Unhandled type: " + msg.MessageType);
                    break;
            }
            Recycle(msg);
        }

        private void ReadData(NetIncomingMessage msg)
        {
            MessageType type = (MessageType)msg.ReadInt32();
            // The indexer throws KeyNotFoundException for a connection that ConnectClient has not
            // registered.
            var clientInfo = ClientInfoBag[msg.SenderConnection];

            switch (type)
            {
                case MessageType.LogRequest:
                    {
                        string logType = msg.ReadString();
                        string text = msg.ReadString();
                        LogTypeBag.Add(logType);

                        LogRecord record = clientInfo.AddLog(logType, text);
                        Listener.OnNewRecord(clientInfo, record);
                    }
                    break;
                case MessageType.ErrorRequest:
                    {
                        string logType = msg.ReadString();
                        string text = msg.ReadString();

                        ErrorRecord record = clientInfo.AddError(logType, text);
                        Listener.OnNewRecord(clientInfo, record);
                    }
                    break;
                case MessageType.MessageSendedRequest:
                    {
                        int messageId = msg.ReadInt32();
                        string logType = msg.ReadString();
                        string text = msg.ReadString();
                        MessageSendedRecord record = clientInfo.AddMessageSended(messageId, logType, text);
                        // Stored before Resolve runs, so a receipt already waiting for this id is
                        // paired at once.
                        MessageSendedRecordBag[record.MessageId] = record;
                        Resolve();
                        Listener.OnNewRecord(clientInfo, record);
                    }
                    break;
                case MessageType.MessageReceivedRequest:
                    {
                        int messageId = msg.ReadInt32();
                        MessageReceivedRecord record = clientInfo.AddMessageReceived(messageId);
                        // Added to the unresolved list first. Resolve removes it immediately if
                        // its send record is already known.
                        UnresolvedMessageReceivedList.Add(record);
                        Resolve();
                        Listener.OnNewRecord(clientInfo, record);

                    }
                    break;
                case MessageType.NewFrameRequest:
                    {
                        // Publishes the frame just completed. The listener is told after the swap,
                        // so it reads the new CurrentFrameLogBag.
                        clientInfo.NewFrame();
                        Listener.UpdateFrameLog(clientInfo);
                    }
                    break;
                case MessageType.FrameLogRequest:
                    {
                        string logType = msg.ReadString();
                        string text = msg.ReadString();

                        // Frame logs are not reported through OnNewRecord. They become visible
                        // only when the next NewFrameRequest swaps them in.
                        clientInfo.AddFrameLog(logType, text);                       
                    }
                    break;
            }
        }

        private void DisconnectClient(NetConnection connection)
        {
            // Ignores unknown connections. A known client is marked disconnected but kept, so its
            // records remain available.
            if (!ClientInfoBag.TryGetValue(connection, out var client)) return;
            client.Connected = false;
            Listener.UpdateClientList();
            Listener.Log(1, "Client disconnected: " + client.ClientId);
        }

        private void ConnectClient(NetConnection connection)
        {
            var clientId = NetLoggerHelper.GenerateClientId();

            var clientInfo = new ClientInfo(connection, clientId);
            ClientInfoBag.Add(connection, clientInfo);


            var msgResponse = CreateMessage();
            // The header is written by hand here with the same int32 layout CreateMessage uses, so
            // the client's ReadData decodes it as InitResponse.
            msgResponse.Write((int)MessageType.InitResponse);
            msgResponse.Write(clientId);
            connection.SendMessage(msgResponse, NetDeliveryMethod.ReliableOrdered, 0);

            Listener.UpdateClientList();
            Listener.OnClientConnected(clientInfo);
            Listener.Log(1, "Client connected: " + clientId);
        }

        /// <summary>
        /// Pairs each waiting receipt with the send record of the same id, links the two both ways,
        /// and removes the paired receipts from the list. For example, a receipt for id 123450001
        /// that is logged before the sending client reports that id stays in the list. Once the
        /// send record is stored, the next call links the two and removes the receipt.
        /// </summary>
        public void Resolve()
        {
            UnresolvedMessageReceivedList.RemoveAll(messageReceivedRecord =>
            {
                if (MessageSendedRecordBag.ContainsKey(messageReceivedRecord.MessageId))
                {
                    MessageSendedRecord sendRecord = MessageSendedRecordBag[messageReceivedRecord.MessageId];

                    messageReceivedRecord.ResolvedRecord = sendRecord;
                    sendRecord.ResolvedRecord = messageReceivedRecord;
                    return true;
                }
                else
                {
                    return false;
                }
            });
        }
    }
}
