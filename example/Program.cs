/*
 * Runs a logging server and one client in the same process over loopback, walks the client through
 * the library's calls, and prints what the server's listener reports. The client is created with
 * its first argument false, like the tests' polling clients, so Frame drives it: Frame calls
 * Update and then sleeps 15 ms. Every wait loop calls Frame until a listener field or the server's
 * ClientInfo shows the expected state. The order matters: the client must have its id before
 * GetClient can find its ClientInfo, and the server must enable frame logging before frame lines
 * reach it.
 */
using NetLoggerLib;
using System;
using System.Linq;
using System.Threading;

namespace NetLoggerExample
{
    // The library's caller on the console: a viewer program's listener for the server,
    // a game's listener and frame loop for the client.
    class ServerListener : NetLoggerServer.IListener
    {
        /// <summary>
        /// Main stops sending frames once this is above zero.
        /// </summary>
        public int FramesShown;

        public void Log(int offset, string text)
        {
            Console.Write("server: " + NetLoggerHelper.FormatLog(offset, text));
        }

        public void UpdateClientList()
        {
        }

        public void OnClientConnected(ClientInfo clientInfo)
        {
            Console.WriteLine("server: client " + clientInfo + " connected");
        }

        public void OnNewRecord(ClientInfo clientInfo, Record record)
        {
            Console.WriteLine("server: record of " + clientInfo.ClientId + ": " + record.Format(true));
        }

        public void UpdateFrameLog(ClientInfo clientInfo)
        {
            Console.WriteLine("server: frame of " + clientInfo.ClientId + ":");
            foreach (LogRecord record in clientInfo.CurrentFrameLogBag)
            {
                Console.WriteLine("    " + record.Format(true));
            }
            FramesShown++;
        }
    }

    class ClientListener : NetLoggerClient.IListener
    {
        public int ClientId;
        public bool InitError;

        public void Log(int offset, string text)
        {
            Console.Write("client: " + NetLoggerHelper.FormatLog(offset, text));
        }

        public void OnInit(int clientId)
        {
            ClientId = clientId;
            Console.WriteLine("client: connected as " + clientId);
        }

        public void OnInitError()
        {
            InitError = true;
            Console.WriteLine("client: no server found");
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            ServerListener serverListener = new ServerListener();
            NetLoggerServer server = NetLoggerServer.CreateAndStart(serverListener);
            ClientListener clientListener = new ClientListener();
            NetLoggerClient client = NetLoggerClient.CreateAndStart(false, clientListener);

            client.Init();
            while (clientListener.ClientId == 0 && !clientListener.InitError) Frame(client);
            if (clientListener.InitError)
            {
                server.Shutdown("bye");
                return 1;
            }

            foreach (string arg in args) client.Log("example", arg);
            client.Error("example", "an example error");
            int messageId = client.MessageSended("example", "an example message");
            client.MessageReseived(messageId);

            ClientInfo clientInfo = server.GetClient(clientListener.ClientId);
            while (clientInfo.LogRecordBag.Count < args.Length + 3) Frame(client);
            // Relies on the received marker, sent last, being the last record; its ResolvedRecord
            // is the sent record with the same message id.
            MessageReceivedRecord received = (MessageReceivedRecord)clientInfo.LogRecordBag.Last();
            Console.WriteLine("server paired " + received.Format(true) + " with: " + received.ResolvedRecord.Format(true));

            server.EnableFrameLog(clientInfo, true);
            // Frames are sent again each round because the enabling has to reach the client first;
            // frames made before that are not shown.
            while (serverListener.FramesShown == 0)
            {
                Frame(client);
                client.FrameLog("frame", "first line of the frame");
                client.FrameLog("frame", "second line of the frame");
                client.NewFrame();
            }

            client.Shutdown("bye");
            while (clientInfo.Connected) Thread.Sleep(15);
            Console.WriteLine("server: clients: " + string.Join(", ", server.ClientInfoBag.Values));
            // Drops the client that just disconnected, so the count printed next is 0.
            server.RemoveDisconnected();
            Console.WriteLine("server: clients after RemoveDisconnected: " + server.ClientInfoBag.Count);
            server.Shutdown("bye");
            return 0;
        }

        static void Frame(NetLoggerClient client)
        {
            client.Update();
            Thread.Sleep(15);
        }
    }
}
