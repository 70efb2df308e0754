/*
 * Integration tests for the logging server and client in one process. The test class is itself the
 * server's listener and collects connections, new records, frames and client-list updates into its
 * fields for the assertions. xUnit makes a fresh instance per test, so Connect starts a new server
 * on the first call of each test, and Dispose shuts the clients and then the server down
 * afterwards. Each test acts through client calls and then waits with Until, which keeps polling
 * clients and running posted callbacks until the server side shows the result. The assembly
 * attribute turns off parallel runs, so only one test's server and clients are live at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetLoggerLib.Tests
{
    // The real server and clients joined over the Lidgren.Network stand-in on loopback. Received callbacks are
    // posted to a context that Until pumps on the test's thread, as a viewer's or a game's main thread would run them.
    public class JobTests : IDisposable, NetLoggerServer.IListener
    {
        /// <summary>
        /// Post only queues the callback; nothing runs until Pump, which drains the queue on its
        /// caller's thread, including callbacks posted while it runs.
        /// </summary>
        class PumpedContext : SynchronizationContext
        {
            readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Enqueue(() => callback(state));
            }

            public void Pump()
            {
                Action action;
                while (Posted.TryDequeue(out action)) action();
            }
        }

        class ClientListener : NetLoggerClient.IListener
        {
            public int ClientId;
            public bool InitError;

            public void Log(int offset, string text)
            {
            }

            public void OnInit(int clientId)
            {
                ClientId = clientId;
            }

            public void OnInitError()
            {
                InitError = true;
            }
        }

        /// <summary>
        /// The one context for the server and every client of a test, so a single Pump in Until
        /// runs all their posted callbacks.
        /// </summary>
        readonly PumpedContext Context = new PumpedContext();
        readonly List<NetLoggerClient> Clients = new List<NetLoggerClient>();
        /// <summary>
        /// Holds the clients created with useSychContext false, plus any a test adds itself; Until
        /// calls Update on these.
        /// </summary>
        readonly List<NetLoggerClient> UpdatedClients = new List<NetLoggerClient>();
        NetLoggerServer Server;

        /// <summary>
        /// Filled by the listener methods below as the server reports events.
        /// </summary>
        readonly List<ClientInfo> Connected = new List<ClientInfo>();
        readonly List<Record> NewRecords = new List<Record>();
        readonly List<string[]> Frames = new List<string[]>();
        /// <summary>
        /// Counts UpdateClientList calls; a test compares the count before and after a disconnect.
        /// </summary>
        int ClientListUpdates;

        void NetLoggerServer.IListener.Log(int offset, string text)
        {
        }

        void NetLoggerServer.IListener.UpdateClientList()
        {
            ClientListUpdates++;
        }

        void NetLoggerServer.IListener.OnClientConnected(ClientInfo clientInfo)
        {
            Connected.Add(clientInfo);
        }

        void NetLoggerServer.IListener.OnNewRecord(ClientInfo clientInfo, Record record)
        {
            NewRecords.Add(record);
        }

        void NetLoggerServer.IListener.UpdateFrameLog(ClientInfo clientInfo)
        {
            // ToArray copies the texts of the frame as it is now, so later frames do not change
            // what was recorded.
            Frames.Add(clientInfo.CurrentFrameLogBag.Select(record => record.Format(false)).ToArray());
        }

        public void Dispose()
        {
            // Clients go first so each disconnects from a server that is still running; a test
            // that never connected has no server.
            foreach (NetLoggerClient client in Clients) client.Shutdown("test done");
            if (Server != null) Server.Shutdown("test done");
        }

        NetLoggerClient StartClient(bool useSychContext, ClientListener listener)
        {
            // Made current before CreateAndStart, so a received callback registered during
            // creation is posted to Context and runs in Pump rather than on the network thread.
            SynchronizationContext.SetSynchronizationContext(Context);
            NetLoggerClient client = NetLoggerClient.CreateAndStart(useSychContext, listener);
            Clients.Add(client);
            // A client on the context gets its messages through posted callbacks, so Until does
            // not call its Update.
            if (!useSychContext) UpdatedClients.Add(client);
            return client;
        }

        (NetLoggerClient, ClientInfo) Connect(bool useSychContext = false, Action<NetLoggerClient> beforeConnected = null)
        {
            // The server is started once per test, with Context current, and every client the test
            // connects shares it.
            if (Server == null)
            {
                SynchronizationContext.SetSynchronizationContext(Context);
                Server = NetLoggerServer.CreateAndStart(this);
            }
            ClientListener listener = new ClientListener();
            NetLoggerClient client = StartClient(useSychContext, listener);
            client.Init();
            // Runs after Init but before the server has answered, so a test can log before the
            // connection or add the client to UpdatedClients.
            beforeConnected?.Invoke(client);
            Until(() => listener.ClientId != 0);
            // Connects run one at a time, so the newest OnClientConnected entry belongs to this
            // client; the next assertion checks it against the id the client got.
            ClientInfo clientInfo = Connected.Last();
            Assert.Equal(clientInfo.ClientId, listener.ClientId);
            return (client, clientInfo);
        }

        // Runs posted callbacks and the frame loop (Update) of the clients that poll, until the condition holds.
        void Until(Func<bool> condition)
        {
            // Five seconds is the bound, which leaves room for the test that waits out the
            // three-second init timeout.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                foreach (NetLoggerClient client in UpdatedClients) client.Update();
                Context.Pump();
                // The check comes after a round of Update and Pump, so even a condition that
                // already holds costs one round.
                if (condition()) return;
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(10);
            }
        }

        // A client on the sync context may also call Update in its frame loop, which then takes the messages first.
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void ClientFindsServerAndGetsItsClientId(bool useSychContext, bool alsoUpdate)
        {
            (NetLoggerClient client, ClientInfo clientInfo) = Connect(useSychContext, alsoUpdate ? UpdatedClients.Add : null);

            // The server knows only this client, and its bag holds the same ClientInfo that the
            // connect callback gave.
            Assert.Same(clientInfo, Assert.Single(Server.ClientInfoBag.Values));
            Assert.True(clientInfo.Connected);
        }

        [Fact]
        public void LogReachesTheClientsRecords()
        {
            (NetLoggerClient client, ClientInfo clientInfo) = Connect();

            client.Log("physics", "step done");
            // Waits for the record instead of reading at once, because it arrives over the network
            // and through a pumped callback.
            Until(() => clientInfo.LogRecordBag.Count == 1);

            LogRecord record = Assert.IsType<LogRecord>(clientInfo.LogRecordBag[0]);
            Assert.Equal("physics", record.LogType);
            Assert.Equal("step done", record.Text);
            // The log type also lands in the server-wide LogTypeBag.
            Assert.Contains("physics", Server.LogTypeBag);
            Assert.Same(record, Assert.Single(NewRecords));
        }

        [Fact]
        public void ErrorIsRecordedAndCounted()
        {
            (NetLoggerClient client, ClientInfo clientInfo) = Connect();

            client.Error("io", "disk full");
            Until(() => clientInfo.LogRecordBag.Count == 1);

            ErrorRecord record = Assert.IsType<ErrorRecord>(clientInfo.LogRecordBag[0]);
            Assert.Equal("disk full", record.Text);
            // An error record also raises the client's ErrorCount.
            Assert.Equal(1, clientInfo.ErrorCount);
        }

        // The received marker may reach the server before the sent one: it waits unresolved until that comes.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SentAndReceivedMarkersArePairedById(bool receivedFirst)
        {
            (NetLoggerClient sender, ClientInfo senderInfo) = Connect();
            (NetLoggerClient receiver, ClientInfo receiverInfo) = Connect();
            // The first id the sender generates is its client id times 10000 plus 1, as in
            // RuleTests: client 12345 gets 123450001.
            int messageId = senderInfo.ClientId * 10000 + 1;

            if (receivedFirst)
            {
                receiver.MessageReseived(messageId);
                // A received marker with no sent record yet waits in the server's unresolved list.
                Until(() => Server.UnresolvedMessageReceivedList.Count == 1);
            }
            Assert.Equal(messageId, sender.MessageSended("net", "ping"));
            Until(() => senderInfo.LogRecordBag.Count == 1);
            // In the other order, the sent record is already on the server when the marker
            // arrives.
            if (!receivedFirst) receiver.MessageReseived(messageId);
            Until(() => receiverInfo.LogRecordBag.Count == 1);

            MessageSendedRecord sended = Assert.IsType<MessageSendedRecord>(senderInfo.LogRecordBag[0]);
            MessageReceivedRecord received = Assert.IsType<MessageReceivedRecord>(receiverInfo.LogRecordBag[0]);
            // Pairing links both records to each other and leaves nothing unresolved.
            Assert.Same(sended, received.ResolvedRecord);
            Assert.Same(received, sended.ResolvedRecord);
            Assert.Empty(Server.UnresolvedMessageReceivedList);
        }

        [Fact]
        public void FrameLogIsSentOnlyOnceTheServerEnablesIt()
        {
            (NetLoggerClient client, ClientInfo clientInfo) = Connect();

            client.FrameLog("frame", "too early");
            client.NewFrame();
            client.Log("marker", "after the frame");
            // The marker log travels after the frame on the same reliable ordered connection, so
            // once the marker arrives, any frame lines sent before it would have arrived too.
            Until(() => clientInfo.LogRecordBag.Count == 1);
            Assert.Empty(clientInfo.FrameLogBag);
            Assert.Empty(Frames);

            Server.EnableFrameLog(clientInfo, true);
            // Each round makes a new frame, because the enabling must first reach the client;
            // frames made before that are not sent.
            Until(() =>
            {
                client.FrameLog("frame", "first");
                client.FrameLog("frame", "second");
                client.NewFrame();
                return Frames.Count > 0;
            });

            // Every frame holds the same two lines, so checking the first frame shown is enough.
            Assert.Equal(new[] { "first", "second" }, Frames[0]);
        }

        [Fact]
        public void DisconnectedClientIsMarkedThenRemoved()
        {
            (NetLoggerClient first, ClientInfo firstInfo) = Connect();
            (NetLoggerClient second, ClientInfo secondInfo) = Connect();
            Assert.Same(secondInfo, Server.GetClient(secondInfo.ClientId));
            int clientListUpdates = ClientListUpdates;

            first.Shutdown("bye");
            Until(() => !firstInfo.Connected);

            // The disconnect causes exactly one client list update.
            Assert.Equal(clientListUpdates + 1, ClientListUpdates);
            // A disconnected client stays listed, marked in its ToString, until RemoveDisconnected
            // runs.
            Assert.Equal(firstInfo.ClientId + " (disconnected)", firstInfo.ToString());
            Server.RemoveDisconnected();
            Assert.Equal(new[] { secondInfo }, Server.ClientInfoBag.Values);
        }

        [Fact]
        public void NoServerCallsOnInitErrorAfterThreeSeconds()
        {
            // There is no Connect here, so no server is started and discovery gets no answer.
            ClientListener listener = new ClientListener();
            NetLoggerClient client = StartClient(false, listener);
            DateTime start = DateTime.UtcNow;

            client.Init();
            Until(() => listener.InitError);

            // The error comes only after more than three seconds of waiting.
            Assert.True(DateTime.UtcNow - start > TimeSpan.FromSeconds(3));
        }

        [Fact]
        public void RecordLoggedBeforeConnectionIsSentOnceConnected()
        {
            (NetLoggerClient client, ClientInfo clientInfo) = Connect(false, c => c.Log("boot", "early"));

            Until(() => clientInfo.LogRecordBag.Count == 1);

            // Format(false) of a log record is its text alone.
            Assert.Equal("early", clientInfo.LogRecordBag[0].Format(false));
        }
    }
}
