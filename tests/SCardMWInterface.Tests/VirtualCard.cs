/*
 * Builds a card as a folder of files under the directory named by SCARD_STUB_DIR and exposes the
 * values it wrote as constants, so tests can compare results against them. The constructor writes
 * the atr, serial and PIN files; AddContainer adds one subfolder per key container holding
 * keyspec, cert.der and, where asked, key.pem; Dispose deletes the whole folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SCardMWInterface.Tests
{
    /// <summary> Writes a virtual card, one reader folder of its own under SCARD_STUB_DIR, and removes it afterwards. </summary>
    internal sealed class VirtualCard : IDisposable
    {
        public const string ATR = "3B8F8001804F0CA000000306030001000000006A";
        public const string Serial = "0123456789AB";
        public const string UserPin = "1234";
        public const string AdminPin = "87654321";

        public string ReaderName { get; }
        public string ReaderPath { get; }

        public VirtualCard()
        {
            // The GUID in "N" form, without hyphens, makes every instance's reader name and folder
            // unique.
            ReaderName = "Virtual Reader " + Guid.NewGuid().ToString("N");
            // If SCARD_STUB_DIR is unset, Path.GetFullPath receives null and throws, so the
            // constructor fails at once; a relative value is resolved against the current
            // directory.
            ReaderPath = Path.Combine(Path.GetFullPath(Environment.GetEnvironmentVariable("SCARD_STUB_DIR")), ReaderName);
            Directory.CreateDirectory(ReaderPath);
            // atr and serial end with a newline while the PIN files do not; the tests expect ATR
            // and serial back without it.
            File.WriteAllText(Path.Combine(ReaderPath, "atr"), ATR + "\n");
            File.WriteAllText(Path.Combine(ReaderPath, "serial"), Serial + "\n");
            File.WriteAllText(Path.Combine(ReaderPath, "userpin"), UserPin);
            File.WriteAllText(Path.Combine(ReaderPath, "adminpin"), AdminPin);
        }

        /// <summary> Adds a key container holding a key pair (where asked) and a certificate for it. </summary>
        public X509Certificate2 AddContainer(string containerName, string subject, bool withKey = true)
        {
            string containerPath = Path.Combine(ReaderPath, containerName);
            X509Certificate2 certificate = MakeCertificate(subject, out RSA key);

            // CreateDirectory does nothing on an existing folder, so reusing a container name
            // overwrites that container's files.
            Directory.CreateDirectory(containerPath);
            // keyspec is written whether or not a key is, so withKey false gives a container with
            // a certificate but no key.
            File.WriteAllText(Path.Combine(containerPath, "keyspec"), "2");
            File.WriteAllBytes(Path.Combine(containerPath, "cert.der"), certificate.RawData);
            if (withKey)
            {
                File.WriteAllText(Path.Combine(containerPath, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            }

            return (certificate);
        }

        public static X509Certificate2 MakeCertificate(string subject, out RSA key)
        {
            key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity window starts a day back and ends a year ahead, so the certificate is
            // already valid when created.
            return (request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)));
        }

        public void Dispose()
        {
            // The recursive delete also removes containers, the tries file and any log a test
            // wrote into the reader folder.
            Directory.Delete(ReaderPath, true);
        }
    }
}
