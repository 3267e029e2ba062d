using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BapiWrapper.Tests
{
    /// <summary>
    /// Each test creates the wrapper as a COM client does and calls it through IBapiNativeMethods,
    /// in a temporary folder of its own.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly IBapiNativeMethods Bapi = new BapiNativeMethods();
        protected readonly string Folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "bapi-" + Guid.NewGuid().ToString("N"))).FullName;

        protected string In(string name) => Path.Combine(Folder, name);

        protected string Write(string name, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(name)));
            File.WriteAllBytes(In(name), bytes);
            return In(name);
        }

        /// <summary>Every byte value, CR and LF and NUL among them, twice.</summary>
        protected static readonly byte[] Binary =
            Enumerable.Range(0, 512).Select(i => (byte)(i * 7)).ToArray();

        public void Dispose()
        {
            Bapi.Close();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The certificate authority of the tests: the openssl command makes its certificate, signs the
    /// requests that the wrapper writes, and revokes.
    /// </summary>
    public static class Authority
    {
        public static readonly string Folder = CreateAuthority();
        public static string Certificate => Path.Combine(Folder, "ca.pem");

        static string CreateAuthority()
        {
            string folder = Directory.CreateDirectory(
                Path.Combine(Path.GetTempPath(), "bapi-ca-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(folder, "ca.cnf"), "[ca]\ndefault_ca = d\n[d]\n" +
                "database = index.txt\ncrlnumber = crlnumber\ndefault_md = sha256\ndefault_crl_days = 30\n");
            File.WriteAllText(Path.Combine(folder, "index.txt"), "");
            File.WriteAllText(Path.Combine(folder, "crlnumber"), "01\n");
            OpenSsl(folder, "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -subj /CN=Test-CA -days 30");
            return folder;
        }

        static void OpenSsl(string folder, string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "openssl " + arguments + ": " + errors);
            }
        }

        /// <summary>
        /// Makes the keyset folder/name.keyset through the wrapper, signs its request and imports the
        /// certificate, which stays as folder/name.pem.
        /// </summary>
        public static string Issue(IBapiNativeMethods bapi, string folder, string name, string password)
        {
            string keyset = Path.Combine(folder, name + ".keyset");
            string request = Path.Combine(folder, name + ".req");
            string certificate = Path.Combine(folder, name + ".pem");
            Assert.True(bapi.GenerateSecurityUser(keyset, password, 1, 2048));
            Assert.True(bapi.GenerateCertificateRequest(keyset, password, request,
                                                        "CN=" + name + ",O=Example,C=DE", 0xA0));
            OpenSsl(Folder, $"x509 -req -in \"{request}\" -CA ca.pem -CAkey ca.key -CAcreateserial " +
                            $"-out \"{certificate}\" -days 30");
            Assert.True(bapi.ImportCertificate(keyset, password, certificate));
            return keyset;
        }

        /// <summary>Revokes the certificate and returns the new revocation list.</summary>
        public static string Revoke(string certificate)
        {
            OpenSsl(Folder, $"ca -config ca.cnf -keyfile ca.key -cert ca.pem -revoke \"{certificate}\"");
            OpenSsl(Folder, "ca -config ca.cnf -keyfile ca.key -cert ca.pem -gencrl -out crl.pem");
            return Path.Combine(Folder, "crl.pem");
        }
    }
}
