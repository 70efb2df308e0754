/*
 * Constants and helpers shared by both peers: the application id and port used for discovery, the
 * header writer for each data message, and the id generators.
 */
using Lidgren.Network;
using System;
using System.Linq;

namespace NetLoggerLib
{
    public static class NetLoggerHelper
    {
        public const string ServerName = "NetLogger";
        public const int ServerPort = 4321;

        const string Offset = ".    ";

        public static string FormatLog(int offset, string text)
        {
            string off = "";
            // Each level adds one Offset prefix. For example, offset 2 gives ".    .    text" plus
            // a newline. A negative offset makes Enumerable.Range throw.
            foreach (int i in Enumerable.Range(0, offset))
            {
                off += Offset;
            }
            return off + text + "\n";
        }

        public static NetOutgoingMessage CreateMessage(this NetPeer peer, MessageType messageType)
        {
            NetOutgoingMessage msg = peer.CreateMessage();
            msg.Write((int)messageType);
            return msg;
        }

        public static int GenerateClientId()
        {
            return new Random().Next(10000, 99999);
        }

        public static int GenerateMessageId(int clientId, ref int currentMessageId)
        {
            currentMessageId++;
            return clientId * 10000 + currentMessageId; // 9 999 Messages per client
        }
    }
}
