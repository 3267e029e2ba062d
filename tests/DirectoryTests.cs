/*
 * Checks the directory calls against a folder that holds each user's certificate as name.pem and
 * the authorities' certificates in ca/, comparing what comes back by its DER bytes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BapiWrapper.Tests
{
    /// <summary>The stand-in's directory server is a folder, the authorities' certificates in ca/.</summary>
    public class DirectoryTests : TestFolder
    {
        /// <summary>
        /// Drops the PEM armour lines that start with ----- and base64-decodes the rest, so PEM and
        /// DER files compare byte for byte.
        /// </summary>
        static byte[] Der(string pemFile) => Convert.FromBase64String(string.Concat(
            File.ReadAllLines(pemFile).Where(line => !line.StartsWith("-----"))));

        [Fact]
        public void CertificatesComeFromTheDirectory()
        {
            string directory = In("directory");
            Directory.CreateDirectory(Path.Combine(directory, "ca"));
            Authority.Issue(Bapi, directory, "Alice", "pw");
            File.Copy(Authority.Certificate, Path.Combine(directory, "ca", "TestCA.pem"));

            Assert.True(Bapi.ConnectLdap("d", 0, directory, "reader", "pw"));
            // With last argument 1 the file holds raw DER; with 0, as below, it holds PEM; 2 is
            // refused.
            Assert.True(Bapi.GetUserCertificate("d", "Alice", In("alice.der"), 1));
            Assert.Equal(Der(Path.Combine(directory, "Alice.pem")), File.ReadAllBytes(In("alice.der")));
            Assert.True(Bapi.GetCAcertificate("d", "TestCA", "pw", In("ca.pem"), 0));
            Assert.Equal(Der(Authority.Certificate), Der(In("ca.pem")));

            Assert.False(Bapi.GetUserCertificate("d", "Nobody", In("nobody.pem"), 0));
            Assert.False(Bapi.GetUserCertificate("d", "Alice", In("alice.pem"), 2));
            Assert.True(Bapi.DisconnectLdap("d"));
            // After DisconnectLdap the name d is unknown, so the lookup that worked before fails.
            Assert.False(Bapi.GetCAcertificate("d", "TestCA", "pw", In("ca.pem"), 0));
        }
    }
}
