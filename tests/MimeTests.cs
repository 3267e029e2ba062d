/*
 * Checks the MIME helpers: type codes chosen by file extension, a header put on and taken off a
 * binary body, and reading error class, type, text and subject from a report message.
 */
using System.IO;
using System.Text;
using Xunit;

namespace BapiWrapper.Tests
{
    public class MimeTests : TestFolder
    {
        [Fact]
        public void GetMimeTypeGoesByExtension()
        {
            // Starting at -1 shows that the 2 below was written by the call.
            int mimeType = -1;
            string name = "";
            // The upper-case extension still gives 2, and the name attribute is the bare file name
            // as given.
            Assert.True(Bapi.GetMimeType(Write("order.XML", Binary), ref mimeType, ref name));
            Assert.Equal(2, mimeType);
            Assert.Equal("order.XML", name);
            Assert.True(Bapi.GetMimeType(Write("order.bin", Binary), ref mimeType, ref name));
            Assert.Equal(0, mimeType);
            Assert.False(Bapi.GetMimeType(In("missing.txt"), ref mimeType, ref name));
        }

        [Fact]
        public void HeaderAddedThenRemovedGivesTheBodyBack()
        {
            string wrapped = In("wrapped.mime"), body = In("body.pdf");
            Assert.True(Bapi.AddMimeheader(Write("a.pdf", Binary), wrapped, 3, "a.pdf"));
            // The header is three CRLF-terminated lines and a blank line, and the body bytes
            // follow unchanged.
            Assert.StartsWith("MIME-Version: 1.0\r\nContent-Type: application/pdf\r\n" +
                              "Content-Disposition: attachment; filename=\"a.pdf\"\r\n\r\n",
                              File.ReadAllText(wrapped, Encoding.ASCII));
            Assert.True(Bapi.RemoveMimeheader(wrapped, body));
            // Binary holds CR, LF and NUL bytes, so this shows that no line-ending conversion
            // touched the body.
            Assert.Equal(Binary, File.ReadAllBytes(body));
        }

        [Fact]
        public void ReadMimeErrorInfoReadsTheReport()
        {
            // The error values come from the X-Error-Class and X-Error-Type headers, the text from
            // the body without its trailing CRLF, and the subject from Subject.
            string report = Write("report.msg", Encoding.ASCII.GetBytes(
                "From: server\r\nSubject: Invoice\r\nX-Error-Class: 2\r\nX-Error-Type: 7\r\n\r\nRejected\r\n"));
            int errorClass = 0, errorType = 0;
            string errorText = "", subject = "";
            Assert.True(Bapi.ReadMimeErrorInfo(ref errorClass, ref errorType, ref errorText,
                                               ref subject, report));
            Assert.Equal(2, errorClass);
            Assert.Equal(7, errorType);
            Assert.Equal("Rejected", errorText);
            Assert.Equal("Invoice", subject);
        }

        [Fact]
        public void FalseForUnknownCodeAndMissingHeader()
        {
            string plain = Write("plain.bin", Binary);
            int errorClass = 0, errorType = 0;
            string errorText = "", subject = "";
            // Type code 7 is refused, a file without a MIME header cannot be unwrapped, and a
            // message without error headers gives no error info.
            Assert.False(Bapi.AddMimeheader(plain, In("out.mime"), 7, "plain.bin"));
            Assert.False(Bapi.RemoveMimeheader(plain, In("body.bin")));
            Assert.False(Bapi.ReadMimeErrorInfo(ref errorClass, ref errorType, ref errorText, ref subject,
                         Write("nohead.msg", Encoding.ASCII.GetBytes("Subject: x\r\n\r\ntext\r\n"))));
        }
    }
}
