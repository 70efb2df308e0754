/*
 * Checks record formats, indentation, message ids and frame switching directly on ClientInfo and
 * NetLoggerHelper, with no server or network.
 */
using Xunit;

namespace NetLoggerLib.Tests
{
    public class RuleTests
    {
        [Fact]
        public void EachRecordKindFormatsFullAndShort()
        {
            // A ClientInfo built with null as its first argument and id 12345 is enough for adding
            // and formatting records.
            ClientInfo clientInfo = new ClientInfo(null, 12345);

            LogRecord log = clientInfo.AddLog("ai", "path found");
            ErrorRecord error = clientInfo.AddError("io", "disk full");
            MessageSendedRecord sended = clientInfo.AddMessageSended(7, "net", "ping");
            MessageReceivedRecord received = clientInfo.AddMessageReceived(7);

            Assert.Equal("#ai: path found", log.Format(true));
            Assert.Equal("path found", log.Format(false));
            Assert.Equal("ERROR #io: disk full", error.Format(true));
            Assert.Equal("disk full", error.Format(false));
            Assert.Equal("sended #net *7: ping", sended.Format(true));
            Assert.Equal("ping", sended.Format(false));
            Assert.Equal("received *7", received.Format(true));
            // The short form of a received marker is just the asterisk.
            Assert.Equal("*", received.Format(false));
        }

        [Fact]
        public void FormatLogIndentsByOffset()
        {
            Assert.Equal("text\n", NetLoggerHelper.FormatLog(0, "text"));
            // Each offset level puts a dot and four spaces before the text, and the line ends with
            // a newline: offset 2 gives two such prefixes.
            Assert.Equal(".    .    text\n", NetLoggerHelper.FormatLog(2, "text"));
        }

        [Fact]
        public void MessageIdsCountUpWithinTheClientsRange()
        {
            int currentMessageId = 0;

            // The id is the client id times 10000 plus the counter, which is raised before use:
            // from 0 it gives 123450001, then 123450002.
            Assert.Equal(123450001, NetLoggerHelper.GenerateMessageId(12345, ref currentMessageId));
            Assert.Equal(123450002, NetLoggerHelper.GenerateMessageId(12345, ref currentMessageId));
        }

        [Fact]
        public void NewFrameShowsTheFinishedFrameAndStartsAnEmptyOne()
        {
            ClientInfo clientInfo = new ClientInfo(null, 12345);

            clientInfo.AddFrameLog("frame", "a");
            clientInfo.NewFrame();
            clientInfo.AddFrameLog("frame", "b");
            clientInfo.NewFrame();

            // After the second NewFrame, the current frame holds only b, and FrameLogBag is empty
            // for the new frame.
            Assert.Equal("b", Assert.Single(clientInfo.CurrentFrameLogBag).Text);
            Assert.Empty(clientInfo.FrameLogBag);
        }
    }
}
