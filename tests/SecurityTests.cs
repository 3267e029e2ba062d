/*
 * Checks the key and certificate calls with certificates that the test authority signs. A keyset
 * is made, its request certified and the certificate imported; the keyset is then shown, checked
 * with and without a revocation list, used to sign and to decrypt, and refused in wrong setups.
 * Compression round trips are checked here too.
 */
using System.IO;
using Xunit;

namespace BapiWrapper.Tests
{
    public class KeysetTests : TestFolder
    {
        [Fact]
        public void CertificateIsIssuedShownCheckedAndRevoked()
        {
            // Issue leaves Alice.keyset and Alice.pem in Folder and returns the keyset path.
            string keyset = Authority.Issue(Bapi, Folder, "Alice", "secret"), info = In("info.txt");
            Assert.True(Bapi.ShowSecurityUser(keyset, info, "secret"));
            // The DN CN=Alice,O=Example,C=DE given to the request is shown with spaces around the
            // equals signs and after the commas.
            Assert.Contains("Subject: CN = Alice, O = Example, C = DE", File.ReadAllText(info));
            // With an empty last argument the check passes.
            Assert.True(Bapi.CheckUserCertificate(keyset, Authority.Certificate, "secret", ""));

            string crl = Authority.Revoke(In("Alice.pem"));
            // The same check with the list from Revoke fails, and the error text names the
            // revocation.
            Assert.False(Bapi.CheckUserCertificate(keyset, Authority.Certificate, "secret", crl));
            Assert.Contains("revoked", Bapi.GetLastErrorMessage(1025));
        }

        [Fact]
        public void FalsePaths()
        {
            string keyset = In("bob.keyset");
            // Carol's certificate is issued only so that Carol.pem exists for the import below.
            Authority.Issue(Bapi, Folder, "Carol", "pw");
            // The third argument 2 is refused and 1 is accepted, so bob.keyset exists but never
            // gets a certificate.
            Assert.False(Bapi.GenerateSecurityUser(keyset, "pw", 2, 2048));
            Assert.True(Bapi.GenerateSecurityUser(keyset, "pw", 1, 2048));
            Assert.False(Bapi.ShowSecurityUser(keyset, In("info.txt"), "wrong"));
            Assert.False(Bapi.GenerateCertificateRequest(keyset, "pw", In("bob.req"), "CN", 0));
            // A certificate issued for Carol's keyset is refused by Bob's, and without an imported
            // certificate, checking and signing fail too.
            Assert.False(Bapi.ImportCertificate(keyset, "pw", In("Carol.pem")));
            Assert.False(Bapi.CheckUserCertificate(keyset, Authority.Certificate, "pw", ""));
            Assert.False(Bapi.SignDocument(keyset, "pw", Write("doc.bin", Binary), In("doc.p7m"), "doc.bin"));
        }

        [Fact]
        public void CompressedDocumentComesBack()
        {
            string packed = In("doc.z"), document = In("doc.out");
            Assert.True(Bapi.CompressDocument(Write("doc.bin", Binary), 1, packed, "doc.bin"));
            Assert.True(Bapi.UncompressDocument(packed, document));
            Assert.Equal(Binary, File.ReadAllBytes(document));
            // Compression code 2 is refused even for an existing file, and a file that was never
            // compressed does not unpack.
            Assert.False(Bapi.CompressDocument(In("doc.bin"), 2, packed, "doc.bin"));
            Assert.False(Bapi.UncompressDocument(In("doc.bin"), document));
        }
    }

    public class SignatureTests : TestFolder
    {
        [Fact]
        public void SignedDocumentVerifiesUntilChanged()
        {
            string keyset = Authority.Issue(Bapi, Folder, "Alice", "secret");
            string signedDoc = In("doc.p7m"), document = In("doc.out");
            // Verifying with the signer's certificate writes the signed content back to doc.out.
            Assert.True(Bapi.SignDocument(keyset, "secret", Write("doc.bin", Binary), signedDoc, "doc.bin"));
            Assert.True(Bapi.VerifySignature(signedDoc, In("Alice.pem"), document));
            Assert.Equal(Binary, File.ReadAllBytes(document));

            Authority.Issue(Bapi, Folder, "Bob", "pw");
            // Bob's certificate does not verify Alice's signature.
            Assert.False(Bapi.VerifySignature(signedDoc, In("Bob.pem"), document));
            byte[] changed = File.ReadAllBytes(signedDoc);
            // Flipping the lowest bit of the last byte is enough to make verification fail.
            changed[changed.Length - 1] ^= 1;
            Assert.False(Bapi.VerifySignature(Write("changed.p7m", changed), In("Alice.pem"), document));
        }

        [Fact]
        public void SignedWithPinVerifies()
        {
            string keyset = Authority.Issue(Bapi, Folder, "Alice", "1234"), signedDoc = In("doc.p7m");
            // The keyset password 1234 is passed as the fifth argument, and the result verifies
            // like a plain signature.
            Assert.True(Bapi.SignDocumentWithPin("id", "42", "provider", "otp", "1234", 1, keyset,
                                                 Write("doc.bin", Binary), signedDoc, "doc.bin"));
            Assert.True(Bapi.VerifySignature(signedDoc, In("Alice.pem"), In("doc.out")));
            Assert.Equal(Binary, File.ReadAllBytes(In("doc.out")));
        }

        [Fact]
        public void EncryptedDocumentOpensOnlyWithItsKey()
        {
            string keyset = Authority.Issue(Bapi, Folder, "Alice", "secret");
            string other = Authority.Issue(Bapi, Folder, "Bob", "pw");
            string encrypted = In("doc.p7m"), document = In("doc.out");
            Assert.True(Bapi.EncryptDocument(In("Alice.pem"), Write("doc.bin", Binary), 2, encrypted, "doc.bin"));
            Assert.True(Bapi.DecryptDocument(keyset, "secret", encrypted, document));
            Assert.Equal(Binary, File.ReadAllBytes(document));
            // Neither Bob's keyset nor a wrong password can decrypt, and passing a keyset where
            // the certificate goes, with 3, fails to encrypt.
            Assert.False(Bapi.DecryptDocument(other, "pw", encrypted, document));
            Assert.False(Bapi.DecryptDocument(keyset, "wrong", encrypted, document));
            Assert.False(Bapi.EncryptDocument(keyset, In("doc.bin"), 3, encrypted, "doc.bin"));
        }
    }
}
