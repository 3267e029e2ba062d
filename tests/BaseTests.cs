/*
 * Checks that constructing a second wrapper resets what the first one opened, that the log records
 * each failed call, how the last error code and text read back, and the file helpers on a nested
 * folder.
 */
using System.IO;
using Xunit;

namespace BapiWrapper.Tests
{
    public class BaseTests : TestFolder
    {
        [Fact]
        public void SecondInstanceRestartsTheNativeState()
        {
            Assert.True(Bapi.OpenLogFile(In("first.log")));
            // Only this constructor call lies between opening the log and the failing close below.
            IBapiNativeMethods second = new BapiNativeMethods();
            // The restart closed the log that the first instance opened.
            Assert.False(second.CloseLogFile());
            Assert.True(second.OpenLogFile(In("second.log")));
            Assert.True(second.CloseLogFile());
            second.Close();
        }

        [Fact]
        public void LogHoldsEachCallAndClosingNoLogFails()
        {
            string log = In("bapi.log");
            Assert.True(Bapi.OpenLogFile(log));
            Assert.False(Bapi.Disconnect("nobody"));
            Assert.True(Bapi.CloseLogFile());
            // A log line holds the call name, its return code and the error text.
            Assert.Contains("bapiDisconnect -3 nobody is not connected", File.ReadAllText(log));

            Assert.False(Bapi.CloseLogFile());
            Assert.True(Bapi.GetLastErrorCode() < 0);
            Assert.Equal("no log file is open", Bapi.GetLastErrorMessage(1025));
            // With a limit of 3 the text is cut to its first two characters, 'no'.
            Assert.Equal("no", Bapi.GetLastErrorMessage(3));
        }

        [Fact]
        public void FileChores()
        {
            string file = Write("job/a.xml", Binary), copy = In("job/b.xml");
            Assert.True(Bapi.FileExists(file));
            Assert.Equal(In("job"), Bapi.GetParentFolder(file));
            Assert.True(Bapi.CopyFile(file, copy));
            Assert.Equal(Binary, File.ReadAllBytes(copy));
            Assert.True(Bapi.DeleteFile(copy));
            Assert.False(Bapi.FileExists(copy));
            // For a file that no longer exists, the parent folder comes back empty rather than
            // job.
            Assert.Equal("", Bapi.GetParentFolder(copy));
            Assert.False(Bapi.CopyFile(copy, In("c.xml")));
            // This deletes the file's whole job folder; a second call finds nothing and returns
            // false.
            Assert.True(Bapi.DeleteFileFolder(file));
            Assert.False(Directory.Exists(In("job")));
            Assert.False(Bapi.DeleteFileFolder(file));
        }
    }
}
