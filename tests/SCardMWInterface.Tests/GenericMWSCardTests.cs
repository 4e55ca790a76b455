/*
 * Tests GenericMWSCard, built from an SCardInfo whose applet list holds IDs 7 and 9, against a
 * VirtualCard folder, and separately the mapping in CardContentValidityUtil. Each test gets a
 * fresh card and processor, and Dispose uninitializes before removing the card folder. The card
 * tests check that containers and certificates read back match what VirtualCard.AddContainer
 * wrote; the applet test checks that applet lookups come from the SCardInfo given to the
 * constructor.
 */
using HSUtils;
using SmartCardInfo;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SCardMWInterface.Tests
{
    public class GenericMWSCardTests : System.IDisposable
    {
        private readonly VirtualCard _card = new VirtualCard();
        private readonly ISCardMiddlewareProcessor _processor;

        public GenericMWSCardTests()
        {
            SCardInfo cardInfo = new SCardInfo();
            // The order of adding matters: the active-applet test expects the first applet, ID 7.
            cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Add(new AppletInfo { ID = 7 });
            cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Add(new AppletInfo { ID = 9 });
            _processor = new GenericMWSCard(cardInfo);
            // The result is not asserted here, unlike the constructor of the CMSSCardDLLMW tests.
            _processor.InitializeProcessor(null);
        }

        public void Dispose()
        {
            _processor.UninitializeProcessor();
            _card.Dispose();
        }

        [Fact]
        public void GetCertificateByKeyContainerName_ReadsTheContainersCertificate()
        {
            X509Certificate2 expected = _card.AddContainer("signing", "CN=Generic User, O=Test Org");

            // Both overloads give the subject; the CertifcateContainer overload also carries the
            // container name.
            Assert.Equal(CommonReturnCode.OK, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "signing", VirtualCard.UserPin, out byte[] certData, out string subject));
            Assert.Equal(expected.RawData, certData);
            Assert.Equal("CN=Generic User, O=Test Org", subject);

            Assert.Equal(CommonReturnCode.OK, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "signing", VirtualCard.UserPin, out CertifcateContainer container, out subject));
            Assert.Equal("signing", container.containerName);
            Assert.Equal(expected.Thumbprint, container.X509Certificate.Thumbprint);
            Assert.Equal(expected.Subject, subject);
        }

        [Fact]
        public void GetCertificateByKeyContainerName_MissingContainer_IsKeyContainerNotFound()
        {
            // A missing container gives KeyContainerNotFound from both overloads, and the
            // container overload sets its out value to null.
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "absent", out byte[] certData));
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "absent", out CertifcateContainer container));
            Assert.Null(container);
        }

        [Fact]
        public void EnumerateKeyContainers_ListsEveryContainer()
        {
            // Containers are added in reverse order, yet the expected list is alphabetical.
            _card.AddContainer("b-exchange", "CN=B");
            _card.AddContainer("a-signing", "CN=A");

            Assert.Equal(CommonReturnCode.OK, _processor.EnumerateKeyContainers(_card.ReaderName, out List<string> containers));
            Assert.Equal(new[] { "a-signing", "b-exchange" }, containers);
        }

        [Fact]
        public void GetAllCertificates_ReadsEveryCertificateInBothForms()
        {
            X509Certificate2 first = _card.AddContainer("first", "CN=First");
            X509Certificate2 second = _card.AddContainer("second", "CN=Second");
            // A folder with no certificate is skipped, so only two entries come back.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_card.ReaderPath, "empty"));

            Assert.Equal(CommonReturnCode.OK, _processor.GetAllCertificates(_card.ReaderName, VirtualCard.UserPin, out List<byte[]> rawCertificates));
            Assert.Equal(new[] { first.RawData, second.RawData }, rawCertificates);

            Assert.Equal(CommonReturnCode.OK, _processor.GetAllCertificates(_card.ReaderName, VirtualCard.UserPin, out List<CertifcateContainer> certificates));
            Assert.Equal(new[] { "first", "second" }, certificates.Select(c => c.containerName));
            Assert.Equal(new[] { "CN=First", "CN=Second" }, certificates.Select(c => c.X509Certificate.Subject));
            Assert.Equal(second.RawData, certificates[1].rawCertificateData);
        }

        [Fact]
        public void Applets_ComeFromTheCardDescription()
        {
            Assert.Equal(CommonReturnCode.OK, _processor.GetActiveApplet(out IAppletInfo active));
            Assert.Equal(7, active.ID);
            Assert.Equal(9, _processor.GetAppletInfoByID(9).ID);
            // An ID not in the card description gives null rather than an exception.
            Assert.Null(_processor.GetAppletInfoByID(3));
        }
    }

    /// <summary>
    /// Checks the static mapping from card-content validity to CommonReturnCode, with no card or
    /// processor involved.
    /// </summary>
    public class CardContentValidityUtilTests
    {
        [Theory]
        [InlineData(CardContentCMSValidity.VALID, CommonReturnCode.OK)]
        [InlineData(CardContentCMSValidity.UNSUPPORTED, CommonReturnCode.ENOTSUP)]
        [InlineData(CardContentCMSValidity.CERTIFICATE_MISSING, CommonReturnCode.EMAYBEINVALIDSC)]
        [InlineData((CardContentCMSValidity)(-(int)CommonReturnCode.LogonFailed), CommonReturnCode.LogonFailed)]
        public void ErrorToCommonReturnCode_MapsEachKindOfResult(CardContentCMSValidity validity, CommonReturnCode expected)
        {
            Assert.Equal(expected, CardContentValidityUtil.ErrorToCommonReturnCode(validity));
        }
    }
}
