/*
 * Runs messages between mailbox folders under one server folder: each test gets fresh alice and
 * bob mailboxes with alice connected as a, then sends, lists, receives and deletes messages, and
 * reads the report for an unknown recipient.
 */
using System.IO;
using System.Text;
using Xunit;

namespace BapiWrapper.Tests
{
    /// <summary>The stand-in's messaging server is a folder with a mailbox folder per user.</summary>
    public class MessagingTests : TestFolder
    {
        readonly string server;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from empty mailboxes and
        /// an open connection a.
        /// </summary>
        public MessagingTests()
        {
            server = In("server");
            Directory.CreateDirectory(Path.Combine(server, "alice"));
            Directory.CreateDirectory(Path.Combine(server, "bob"));
            Assert.True(Bapi.Connect("a", 0, server, 30, "alice", "pw"));
        }

        [Fact]
        public void MessageTravelsBetweenMailboxes()
        {
            string attachment = Write("invoice.bin", Binary), list = In("list.txt"), received = In("received.txt");
            // The extra header line ends in a bare LF and turns up in the stored message with
            // CRLF.
            string mhi = Write("extra.mhi", Encoding.ASCII.GetBytes("X-Order: 42\n"));
            Assert.True(Bapi.Connect("b", 0, server, 30, "bob", "pw"));
            Assert.True(Bapi.SendMessage("a", attachment, "bob", "alice", "Invoice", mhi));
            Assert.True(Bapi.SendMessage("a", attachment, "bob", "alice", "Reminder", ""));

            Assert.True(Bapi.ReceiveList("b", list));
            // Bob's list numbers messages in the order they were sent, and each line holds number,
            // sender and subject separated by tabs.
            Assert.Equal(new[] { "1\talice\tInvoice", "2\talice\tReminder" }, File.ReadAllLines(list));

            string outDir = Directory.CreateDirectory(In("out")).FullName;
            // Message 1 is written to outDir as 1.msg, and its attachment under its original name,
            // invoice.bin.
            Assert.True(Bapi.ReceiveMessage("b", 1, received, true, outDir, true));
            Assert.Equal(Binary, File.ReadAllBytes(Path.Combine(outDir, "invoice.bin")));
            Assert.Contains("X-Order: 42\r\n", File.ReadAllText(Path.Combine(outDir, "1.msg")));
            Assert.Equal(2, File.ReadAllLines(received).Length);
            Assert.True(Bapi.DeleteMessage("b", 2));

            Assert.True(Bapi.ReceiveList("b", list));
            // The list is empty although only message 2 was deleted, so receiving message 1 with
            // these arguments took it out of the mailbox.
            Assert.Empty(File.ReadAllLines(list));
            Assert.True(Bapi.Disconnect("b"));
        }

        [Fact]
        public void UnknownRecipientGetsTheSenderAReport()
        {
            string outDir = Directory.CreateDirectory(In("out")).FullName;
            // carol has no mailbox folder, yet the send succeeds; the report arrives in alice's
            // mailbox as message 1, and no folder for carol is made.
            Assert.True(Bapi.SendMessage("a", Write("a.bin", Binary), "carol", "alice", "Invoice", ""));
            Assert.True(Bapi.ReceiveMessage("a", 1, In("received.txt"), false, outDir, true));
            int errorClass = 0, errorType = 0;
            string errorText = "", subject = "";
            Assert.True(Bapi.ReadMimeErrorInfo(ref errorClass, ref errorType, ref errorText, ref subject,
                                               Path.Combine(outDir, "1.msg")));
            Assert.Equal(1, errorClass);
            Assert.Equal(1, errorType);
            Assert.False(Directory.Exists(Path.Combine(server, "carol")));
        }

        [Fact]
        public void FalsePaths()
        {
            Assert.False(Bapi.DeleteMessage("a", 9));
            Assert.False(Bapi.ReceiveMessage("a", 9, In("received.txt"), false, Folder, false));
            Assert.False(Bapi.SendMessage("a", In("missing.bin"), "bob", "alice", "Invoice", ""));
            // Connect under the name a, which is already connected, fails; so does carol, who has
            // no mailbox folder.
            Assert.False(Bapi.Connect("a", 0, server, 30, "bob", "pw"));
            Assert.False(Bapi.Connect("c", 0, server, 30, "carol", "pw"));
            Assert.True(Bapi.Disconnect("a"));
            // After Disconnect the name a no longer works.
            Assert.False(Bapi.ReceiveList("a", In("list.txt")));
        }
    }
}
