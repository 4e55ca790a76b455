/*
 * Holds one card certificate as its key container name, raw bytes and parsed X509 object.
 */
namespace SCardMWInterface
{
	public class CertifcateContainer
	{
		public string containerName { get; set; }
		public byte[] rawCertificateData { get; set; }
		public System.Security.Cryptography.X509Certificates.X509Certificate2 X509Certificate { get; set; }
	}
}
