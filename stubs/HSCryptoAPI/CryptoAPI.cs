// Stand-in for HSCryptoAPI, the maker's wrapper over the Windows CryptoAPI smart card provider, which can't be had here.
// It reads the virtual card: the folder tree under the directory named by the environment variable SCARD_STUB_DIR,
// one folder a reader, one sub-folder a key container (keyspec, cert.der), the same card that stubs/cmsdll serves.
using HSUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace HSCryptoAPI
{
    [Flags]
    public enum CryptoCardContentFlags : uint
    {
        /// <summary> Only the key container names are read. </summary>
        CCF_SKIP_CERT_LOAD = 0x0001,
        /// <summary> The DER of each certificate is kept in certificateData. </summary>
        CCF_KEEP_CERT_RAW_DATA = 0x0002,
        /// <summary> Only the key containers that hold an X509 certificate are listed. </summary>
        CCF_LOAD_ONLY_X509_CERT_OBJECTS = 0x0004,
        /// <summary> The key container unique identifiers are not read; the virtual card has none. </summary>
        CCF_SKIP_KEY_CONT_UID = 0x0008,
    }

    public class CryptoCardContent
    {
        public string containerName { get; set; }
        public byte[] certificateData { get; set; }
        public X509Certificate2 certificate { get; set; }
    }

    public static class CryptoAPI
    {
        /// <summary> Gets the DER certificate of a key container named in the form \\.\reader\container. </summary>
        public static CommonReturnCode GetCertificateByKeyContainer(string fullyQualifiedContainerName, out byte[] certificateData)
        {
            certificateData = null;
            string name = fullyQualifiedContainerName.StartsWith("\\\\.\\") ? fullyQualifiedContainerName.Substring(4) : fullyQualifiedContainerName;
            int separator = name.IndexOf('\\');

            if (separator <= 0)
            {
                return (CommonReturnCode.InvalidArgs);
            }

            CommonReturnCode returnCode = GetContainerFile(name.Substring(0, separator), name.Substring(separator + 1), "cert.der", out string certPath);

            if (returnCode == CommonReturnCode.OK)
            {
                certificateData = File.ReadAllBytes(certPath);
            }

            return (returnCode);
        }

        public static CommonReturnCode EnumerateSmartCardContent(string readerName, out List<CryptoCardContent> cardContent, CryptoCardContentFlags flags)
        {
            cardContent = null;
            string readerPath = GetReaderPath(readerName);

            if (readerPath == null)
            {
                return (CommonReturnCode.Failed);
            }

            List<string> containerPaths = new List<string>(Directory.GetDirectories(readerPath));
            containerPaths.Sort(StringComparer.Ordinal);
            cardContent = new List<CryptoCardContent>();

            foreach (string containerPath in containerPaths)
            {
                CryptoCardContent content = new CryptoCardContent { containerName = Path.GetFileName(containerPath) };
                string certPath = Path.Combine(containerPath, "cert.der");

                if (((flags & CryptoCardContentFlags.CCF_SKIP_CERT_LOAD) == 0) && File.Exists(certPath))
                {
                    byte[] certData = File.ReadAllBytes(certPath);
                    content.certificate = X509CertificateLoader.LoadCertificate(certData);

                    if ((flags & CryptoCardContentFlags.CCF_KEEP_CERT_RAW_DATA) != 0)
                    {
                        content.certificateData = certData;
                    }
                }

                if (((flags & CryptoCardContentFlags.CCF_LOAD_ONLY_X509_CERT_OBJECTS) == 0) || (content.certificate != null))
                {
                    cardContent.Add(content);
                }
            }

            return (CommonReturnCode.OK);
        }

        /// <summary> Gets the key spec (1 key exchange, 2 signature) of a key container. </summary>
        public static CommonReturnCode GetKeyContainerKeySpec(string readerName, string keyContainerName, string CSP, out int keySpec)
        {
            keySpec = -1;
            CommonReturnCode returnCode = GetContainerFile(readerName, keyContainerName, "keyspec", out string keySpecPath);

            if ((returnCode == CommonReturnCode.OK) && (int.TryParse(File.ReadAllText(keySpecPath).Trim(), out keySpec) == false))
            {
                returnCode = CommonReturnCode.InvalidData;
            }

            return (returnCode);
        }

        private static string GetReaderPath(string readerName)
        {
            string cardRoot = Environment.GetEnvironmentVariable("SCARD_STUB_DIR");

            if (string.IsNullOrEmpty(cardRoot) || string.IsNullOrEmpty(readerName) || !Directory.Exists(Path.Combine(cardRoot, readerName)))
            {
                return (null);
            }

            return (Path.Combine(cardRoot, readerName));
        }

        private static CommonReturnCode GetContainerFile(string readerName, string keyContainerName, string fileName, out string filePath)
        {
            string readerPath = GetReaderPath(readerName);
            filePath = null;

            if (readerPath == null)
            {
                return (CommonReturnCode.Failed);
            }

            filePath = Path.Combine(readerPath, keyContainerName, fileName);
            return (File.Exists(filePath) ? CommonReturnCode.OK : CommonReturnCode.KeyContainerNotFound);
        }
    }
}
