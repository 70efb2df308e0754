// Stand-in for Lidgren.Network, which no package registry here serves. It holds only the members that
// NetLoggerLib calls, written from those callers, and hands the transport to the LiteNetLib package:
// reliable ordered messages, connection and disconnection, on this machine's loopback address only.
// Discovery is a request sent to the loopback address on the given port, not a broadcast.
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        DiscoveryRequest,
        DiscoveryResponse,
        ConnectionApproval,
        StatusChanged,
        Data,
        WarningMessage,
        ErrorMessage,
        DebugMessage,
        VerboseDebugMessage,
    }

    public enum NetConnectionStatus
    {
        Connected,
        Disconnected,
    }

    public enum NetDeliveryMethod
    {
        ReliableOrdered,
    }

    public class NetPeerConfiguration
    {
        public readonly string AppIdentifier;
        public int Port;
        public int MaximumConnections;
        readonly HashSet<NetIncomingMessageType> EnabledMessageTypes = new HashSet<NetIncomingMessageType>();

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        public void EnableMessageType(NetIncomingMessageType type)
        {
            EnabledMessageTypes.Add(type);
        }

        internal bool IsMessageTypeEnabled(NetIncomingMessageType type)
        {
            return EnabledMessageTypes.Contains(type);
        }
    }

    public class NetOutgoingMessage
    {
        internal readonly NetDataWriter Writer = new NetDataWriter();

        public void Write(int value)
        {
            Writer.Put(value);
        }

        public void Write(string value)
        {
            Writer.Put(value);
        }

        public void Write(bool value)
        {
            Writer.Put(value);
        }
    }

    public class NetIncomingMessage
    {
        public readonly NetIncomingMessageType MessageType;
        public readonly IPEndPoint SenderEndPoint;
        public readonly NetConnection SenderConnection;
        readonly NetDataReader Reader;

        internal NetIncomingMessage(NetIncomingMessageType messageType, IPEndPoint senderEndPoint, NetConnection senderConnection, byte[] data)
        {
            MessageType = messageType;
            SenderEndPoint = senderEndPoint;
            SenderConnection = senderConnection;
            Reader = new NetDataReader(data);
        }

        public int ReadInt32()
        {
            return Reader.GetInt();
        }

        public string ReadString()
        {
            return Reader.GetString();
        }

        public bool ReadBoolean()
        {
            return Reader.GetBool();
        }
    }

    public class NetConnection
    {
        readonly LiteNetLib.NetPeer Peer;
        /// <summary>
        /// Lidgren's NetConnectionStatus has more states, such as InitiatedConnect and
        /// Disconnecting; here a connection is Connected from creation and goes straight to
        /// Disconnected.
        /// </summary>
        public NetConnectionStatus Status { get; internal set; }

        internal NetConnection(LiteNetLib.NetPeer peer)
        {
            Peer = peer;
            Status = NetConnectionStatus.Connected;
        }

        // ReliableOrdered is the one delivery method there is here.
        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel)
        {
            Peer.Send(msg.Writer, (byte)sequenceChannel, DeliveryMethod.ReliableOrdered);
        }
    }

    public class NetPeer
    {
        const byte DiscoveryRequestMark = 0;
        const byte DiscoveryResponseMark = 1;

        readonly NetPeerConfiguration Configuration;
        readonly ConcurrentQueue<NetIncomingMessage> IncomingMessages = new ConcurrentQueue<NetIncomingMessage>();
        internal NetManager Manager;
        Thread NetworkThread;
        volatile bool Running;
        SendOrPostCallback ReceivedCallback;
        SynchronizationContext ReceivedCallbackContext;

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
        }

        public void Start()
        {
            EventBasedNetListener listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request =>
            {
                if (Manager.ConnectedPeersCount < Configuration.MaximumConnections) request.AcceptIfKey(Configuration.AppIdentifier);
                else request.Reject();
            };
            listener.PeerConnectedEvent += peer =>
            {
                NetConnection connection = new NetConnection(peer);
                peer.Tag = connection;
                // StatusChanged messages carry no data here, while Lidgren puts the new status
                // byte and a reason string into them, so a reader of this stub can only take the
                // status from SenderConnection.Status.
                Receive(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, peer, connection, new byte[0]));
            };
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                NetConnection connection = peer.Tag as NetConnection;
                if (connection == null) return; // never connected
                connection.Status = NetConnectionStatus.Disconnected;
                Receive(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, peer, connection, new byte[0]));
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                Receive(new NetIncomingMessage(NetIncomingMessageType.Data, peer, (NetConnection)peer.Tag, reader.GetRemainingBytes()));
            };
            listener.NetworkReceiveUnconnectedEvent += (endPoint, reader, type) =>
            {
                NetIncomingMessageType messageType = reader.GetByte() == DiscoveryRequestMark ? NetIncomingMessageType.DiscoveryRequest : NetIncomingMessageType.DiscoveryResponse;
                if (Configuration.IsMessageTypeEnabled(messageType)) Receive(new NetIncomingMessage(messageType, endPoint, null, reader.GetRemainingBytes()));
            };

            Manager = new NetManager(listener) { UnconnectedMessagesEnabled = true, AutoRecycle = true, IPv6Enabled = false };
            if (!Manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, Configuration.Port))
                throw new InvalidOperationException("Cannot bind port " + Configuration.Port);

            Running = true;
            NetworkThread = new Thread(PumpEvents) { IsBackground = true, Name = "Lidgren.Network stand-in" };
            NetworkThread.Start();
        }

        void PumpEvents()
        {
            while (Running)
            {
                Manager.PollEvents();
                Thread.Sleep(5);
            }
            Manager.Stop(true);
        }

        /// <summary>
        /// The bye text goes nowhere here, while Lidgren sends it to connected peers as the
        /// disconnect reason; this call also blocks until the pump thread has stopped.
        /// </summary>
        public void Shutdown(string bye)
        {
            Running = false;
            if (Thread.CurrentThread != NetworkThread) NetworkThread.Join();
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        public NetIncomingMessage ReadMessage()
        {
            NetIncomingMessage msg;
            return IncomingMessages.TryDequeue(out msg) ? msg : null;
        }

        // Messages hold no pooled buffers here: the garbage collector takes them.
        public void Recycle(NetIncomingMessage msg)
        {
        }

        public void RegisterReceivedCallback(SendOrPostCallback callback)
        {
            ReceivedCallback = callback;
            ReceivedCallbackContext = SynchronizationContext.Current;
        }

        void Receive(NetIncomingMessage msg)
        {
            IncomingMessages.Enqueue(msg);
            if (ReceivedCallback == null) return;
            if (ReceivedCallbackContext != null) ReceivedCallbackContext.Post(ReceivedCallback, this);
            else ReceivedCallback(this);
        }

        public void DiscoverLocalPeers(int serverPort)
        {
            SendUnconnected(DiscoveryRequestMark, new NetOutgoingMessage(), new IPEndPoint(IPAddress.Loopback, serverPort));
        }

        public void SendDiscoveryResponse(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            SendUnconnected(DiscoveryResponseMark, msg, recipient);
        }

        void SendUnconnected(byte mark, NetOutgoingMessage msg, IPEndPoint recipient)
        {
            NetDataWriter writer = new NetDataWriter();
            writer.Put(mark);
            writer.Put(msg.Writer.Data, 0, msg.Writer.Length);
            Manager.SendUnconnectedMessage(writer, recipient);
        }

        public void Connect(IPEndPoint remoteEndPoint)
        {
            Manager.Connect(remoteEndPoint, Configuration.AppIdentifier);
        }
    }

    public class NetClient : NetPeer
    {
        public NetClient(NetPeerConfiguration config) : base(config)
        {
        }

        /// <summary>
        /// Returns nothing and drops the message silently when there is no server connection, where
        /// Lidgren's NetClient returns a NetSendResult saying it failed.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            NetConnection serverConnection = Manager.FirstPeer?.Tag as NetConnection;
            if (serverConnection != null) serverConnection.SendMessage(msg, method, 0);
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config)
        {
        }
    }
}
