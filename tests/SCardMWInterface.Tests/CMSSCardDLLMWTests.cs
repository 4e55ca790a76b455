/*
 * Exercises CMSSCardDLLMW through the ISCardMiddlewareProcessor interface against a card made of
 * plain files. Each test gets its own VirtualCard folder and a processor initialized in the
 * constructor, and Dispose uninitializes the processor before deleting the folder. Tests drive the
 * processor, then check its return codes and out values or the files it leaves in the reader
 * folder, such as key.pem, certname and tries. Several tests chain calls: a container made by
 * CreateKeyPairAndCSR is later imported into or reported by CheckSmartCardContentValidity, and the
 * PIN tests rely on the retry counter carrying over from one call to the next.
 */
using HSUtils;
using SmartCardCacheClearance;
using SmartCardInfo;
using SmartCardRepairDetails;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SCardMWInterface.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the card and processor fields are fresh each
    /// time and no state crosses tests; Dispose is the per-test cleanup.
    /// </summary>
    public class CMSSCardDLLMWTests : IDisposable
    {
        /// <summary>
        /// The card's reader name includes a new GUID, so tests running in parallel each get a
        /// separate reader folder.
        /// </summary>
        private readonly VirtualCard _card = new VirtualCard();
        private readonly ISCardMiddlewareProcessor _processor = new CMSSCardDLLMW();

        public CMSSCardDLLMWTests()
        {
            // Initialization with null settings must succeed here; tests that need an
            // uninitialized or differently configured processor build their own instance instead.
            Assert.Equal(CommonReturnCode.OK, _processor.InitializeProcessor(null));
        }

        public void Dispose()
        {
            // Runs after every test, including those that already uninitialized the processor;
            // that second call returns LibUnloaded rather than throwing, as the first test shows.
            _processor.UninitializeProcessor();
            _card.Dispose();
        }

        /// <summary>
        /// Overrides both protected library names with one that cannot be found, so
        /// InitializeProcessor fails at load time whichever bitness is in use.
        /// </summary>
        private class MissingMiddleware : CMSSCardDLLMW
        {
            public MissingMiddleware()
            {
                _DLLName64Bit = _DLLName32Bit = "NoSuchMiddleware";
            }
        }

        [Fact]
        public void InitializeProcessor_LoadsAndUnloadsTheMiddleware()
        {
            Assert.True(_processor.IsInitialized);
            // A second initialize on a loaded processor reports LibLoaded instead of OK, and the
            // library stays loaded, since the uninitialize below still returns OK.
            Assert.Equal(CommonReturnCode.LibLoaded, _processor.InitializeProcessor(null));
            // The 64-bit library name is expected here, which ties this assertion to a 64-bit test
            // process.
            Assert.Equal("CMSSCardDLL64", ((CMSSCardDLLMW)_processor).ActiveLibrary);
            Assert.Equal(CommonReturnCode.OK, _processor.UninitializeProcessor());
            Assert.False(_processor.IsInitialized);
            // Uninitializing an unloaded processor reports LibUnloaded.
            Assert.Equal(CommonReturnCode.LibUnloaded, _processor.UninitializeProcessor());

            ISCardMiddlewareProcessor missing = new MissingMiddleware();
            // A load failure is reported as LoadLibFailed and leaves IsInitialized false.
            Assert.Equal(CommonReturnCode.LoadLibFailed, missing.InitializeProcessor(null));
            Assert.False(missing.IsInitialized);
        }

        [Fact]
        public void CallsBeforeInitializeProcessor_AreNotInitialized()
        {
            ISCardMiddlewareProcessor processor = new CMSSCardDLLMW();
            int retries = 0;

            // The two methods report the uninitialized state with different codes: NotInitialized
            // for PIN validation, LibNotInitialized for the ATR read, so a caller checking for one
            // code misses the other.
            Assert.Equal(CommonReturnCode.NotInitialized, processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));
            Assert.Equal(CommonReturnCode.LibNotInitialized, processor.GetSCardATR(_card.ReaderName, out string atr));
        }

        [Fact]
        public void EmptyReaderNameOrPin_Fails()
        {
            // An empty reader name, a PIN of only whitespace and an empty PIN all count as missing
            // input and give Failed.
            Assert.Equal(CommonReturnCode.Failed, _processor.GetSmartCardSerialNumber("", out string serial));
            Assert.Equal(CommonReturnCode.Failed, _processor.DeleteAllKeyContainers(_card.ReaderName, " "));
            Assert.Equal(CommonReturnCode.Failed, _processor.CreateKeyPairAndCSR(_card.ReaderName, "c", "", CMSCertificateType.AT_SIGNATURE, 2048, "CN=x", out string csr));
        }

        [Fact]
        public void GetListOfSmartCardReaders_ListsTheReaders()
        {
            Assert.Equal(CommonReturnCode.OK, _processor.GetListOfSmartCardReaders(out List<string> readers));
            Assert.Contains(_card.ReaderName, readers);
        }

        [Fact]
        public void GetSCardATR_ReadsTheATRAsStringAndBytes()
        {
            // The string overload returns the ATR hex text as stored, without the newline the
            // card's atr file ends with.
            Assert.Equal(CommonReturnCode.OK, _processor.GetSCardATR(_card.ReaderName, out string atr));
            Assert.Equal(VirtualCard.ATR, atr);
            // The byte[] overload returns the same ATR decoded from hex, so both overloads must
            // agree.
            Assert.Equal(CommonReturnCode.OK, _processor.GetSCardATR(_card.ReaderName, out byte[] atrBytes));
            Assert.Equal(Convert.FromHexString(VirtualCard.ATR), atrBytes);
            // An unknown reader gives UnSpecified here, not Failed or a not-found code.
            Assert.Equal(CommonReturnCode.UnSpecified, _processor.GetSCardATR("No Such Reader", out atr));
        }

        [Fact]
        public void GetSmartCardSerialNumber_ReadsTheSerial()
        {
            Assert.Equal(CommonReturnCode.OK, _processor.GetSmartCardSerialNumber(_card.ReaderName, out string serial));
            Assert.Equal(VirtualCard.Serial, serial);
        }

        [Fact]
        public void GetFileVersion_ReadsTheVersionResource()
        {
            // NLog's assembly serves as a file known to carry a version resource; the expected
            // value is read with FileVersionInfo, so the test follows whichever NLog build is
            // present.
            string path = typeof(NLog.Logger).Assembly.Location;
            int expected = FileVersionInfo.GetVersionInfo(path).FileMajorPart;

            // Both overloads give only the major part: the string overload as its decimal text,
            // the int overload as the number.
            Assert.Equal(CommonReturnCode.OK, _processor.GetFileVersion(path, out string version));
            Assert.Equal(expected.ToString(), version);
            Assert.Equal(CommonReturnCode.OK, _processor.GetFileVersion(path, out int versionNo));
            Assert.Equal(expected, versionNo);
            // The card's atr file is plain text with no version resource, so both overloads fail;
            // the int overload still sets its out value, to -1.
            Assert.NotEqual(CommonReturnCode.OK, _processor.GetFileVersion(Path.Combine(_card.ReaderPath, "atr"), out version));
            Assert.NotEqual(CommonReturnCode.OK, _processor.GetFileVersion(Path.Combine(_card.ReaderPath, "atr"), out versionNo));
            Assert.Equal(-1, versionNo);
            // A path that does not exist also gives a non-OK code rather than throwing.
            Assert.NotEqual(CommonReturnCode.OK, _processor.GetFileVersion(Path.Combine(_card.ReaderPath, "absent"), out version));
        }

        [Fact]
        public void CreateKeyPairAndCSR_MakesAKeyAndASignedRequest()
        {
            // The key is made in a new container named "new" under the user PIN; the returned CSR
            // is Base64 text of the DER request.
            Assert.Equal(CommonReturnCode.OK, _processor.CreateKeyPairAndCSR(_card.ReaderName, "new", VirtualCard.UserPin, CMSCertificateType.AT_SIGNATURE,
                                                                             2048, "CN=Key Owner, O=Test Org", out string csr));

            // LoadSigningRequest checks the request's signature by default, so parsing succeeds
            // only if the CSR was signed by the key it carries.
            CertificateRequest request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr), HashAlgorithmName.SHA256);
            Assert.Equal("CN=Key Owner, O=Test Org", request.SubjectName.Name);
            Assert.Equal(2048, request.PublicKey.GetRSAPublicKey().KeySize);
            // The private key is written as key.pem inside the folder of the container named in
            // the call.
            Assert.True(File.Exists(Path.Combine(_card.ReaderPath, "new", "key.pem")));

            // A wrong PIN stops key creation with LogonFailed.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.CreateKeyPairAndCSR(_card.ReaderName, "other", "0000", CMSCertificateType.AT_SIGNATURE,
                                                                                      2048, "CN=Key Owner", out csr));
        }

        [Fact]
        public void ImportCertificate_StoresTheCertificateThroughEachOverload()
        {
            // Three independent self-signed certificates; key is overwritten each time because
            // only the certificates are used.
            X509Certificate2 named = VirtualCard.MakeCertificate("CN=Named", out RSA key);
            X509Certificate2 typed = VirtualCard.MakeCertificate("CN=Typed", out key);
            X509Certificate2 found = VirtualCard.MakeCertificate("CN=Found", out key);

            // The overload taking a file name stores that name next to the certificate, as the
            // certname check below shows.
            Assert.Equal(CommonReturnCode.OK, _processor.ImportCertificate(_card.ReaderName, "named.cer", "named", VirtualCard.UserPin, CMSCertificateType.AT_KEYEXCHANGE, named.RawData));
            // This overload is given PEM text as ASCII bytes rather than DER, and the thumbprint
            // check below shows the PEM is accepted and read back as the same certificate.
            Assert.Equal(CommonReturnCode.OK, _processor.ImportCertificate(_card.ReaderName, "typed", VirtualCard.UserPin, CMSCertificateType.AT_SIGNATURE,
                                                                           System.Text.Encoding.ASCII.GetBytes(typed.ExportCertificatePem())));
            // The overload without a key spec needs an existing container, so "found" is created
            // first with its own key pair.
            Assert.Equal(CommonReturnCode.OK, _processor.CreateKeyPairAndCSR(_card.ReaderName, "found", VirtualCard.UserPin, CMSCertificateType.AT_KEYEXCHANGE, 2048, "CN=Found", out string csr));
            Assert.Equal(CommonReturnCode.OK, _processor.ImportCertificate(_card.ReaderName, "found", VirtualCard.UserPin, found.RawData));

            // certname holds exactly the name passed to the first overload.
            Assert.Equal("named.cer", File.ReadAllText(Path.Combine(_card.ReaderPath, "named", "certname")));
            Assert.Equal(CommonReturnCode.OK, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "named", VirtualCard.UserPin, out byte[] certData, out string subject));
            Assert.Equal(named.RawData, certData);
            Assert.Equal("CN=Named", subject);
            // Reading a certificate back needs no PIN with this overload.
            Assert.Equal(CommonReturnCode.OK, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "typed", out CertifcateContainer container));
            Assert.Equal(typed.Thumbprint, container.X509Certificate.Thumbprint);
            Assert.Equal(CommonReturnCode.OK, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "found", out certData));
            Assert.Equal(found.RawData, certData);

            // A wrong PIN gives LogonFailed even when importing into a container that already
            // exists.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ImportCertificate(_card.ReaderName, "named.cer", "named", "0000", CMSCertificateType.AT_KEYEXCHANGE, named.RawData));
            // For a name with no container the overload without a key spec fails, and the lookup
            // after it shows that nothing was created.
            Assert.Equal(CommonReturnCode.Failed, _processor.ImportCertificate(_card.ReaderName, "no-keyspec", VirtualCard.UserPin, found.RawData));
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.GetCertificateByKeyContainerName(_card.ReaderName, "no-keyspec", out certData));
        }

        [Fact]
        public void GetGARRADEXCertDetails_FindsTheCertificateBySubject()
        {
            // Two containers, so the subject search has to choose by content rather than take the
            // first container.
            _card.AddContainer("a", "CN=Someone Else, O=Other Org");
            X509Certificate2 expected = _card.AddContainer("b", "CN=Jane Doe, O=Test Org");

            // "O=Test Org" matches only container b's subject; the container result carries that
            // certificate's raw bytes.
            Assert.Equal(CommonReturnCode.OK, _processor.GetGARRADEXCertDetails(_card.ReaderName, "O=Test Org", out string subject, out CertifcateContainer container));
            Assert.Equal("CN=Jane Doe, O=Test Org", subject);
            Assert.Equal(expected.RawData, container.rawCertificateData);
            // When no subject matches, the byte[] overload gives NoCertificateFound.
            Assert.Equal(CommonReturnCode.NoCertificateFound, _processor.GetGARRADEXCertDetails(_card.ReaderName, "CN=Nobody", out subject, out byte[] certData));
        }

        [Fact]
        public void EnumerateKeyContainers_ListsTheContainers()
        {
            // A card without containers gives KeyContainerNotFound and a null list rather than an
            // empty one, so callers must check the code before using the list.
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.EnumerateKeyContainers(_card.ReaderName, out List<string> containers));
            Assert.Null(containers);

            // Containers are added in reverse order, yet the expected list is alphabetical.
            _card.AddContainer("two", "CN=Two");
            _card.AddContainer("one", "CN=One");
            Assert.Equal(CommonReturnCode.OK, _processor.EnumerateKeyContainers(_card.ReaderName, out containers));
            Assert.Equal(new[] { "one", "two" }, containers);
        }

        [Fact]
        public void GetAllCertificates_ReadsEveryContainersCertificate()
        {
            X509Certificate2 first = _card.AddContainer("first", "CN=First");
            X509Certificate2 second = _card.AddContainer("second", "CN=Second");
            // Empty folders hold no certificate and are skipped: both overloads below list only
            // the two real containers, in name order.
            Directory.CreateDirectory(Path.Combine(_card.ReaderPath, "keyless"));
            Directory.CreateDirectory(Path.Combine(_card.ReaderPath, "unsigned"));

            Assert.Equal(CommonReturnCode.OK, _processor.GetAllCertificates(_card.ReaderName, VirtualCard.UserPin, out List<byte[]> rawCertificates));
            Assert.Equal(new[] { first.RawData, second.RawData }, rawCertificates);
            Assert.Equal(CommonReturnCode.OK, _processor.GetAllCertificates(_card.ReaderName, VirtualCard.UserPin, out List<CertifcateContainer> certificates));
            // Index 1 is "second" because "first" sorts before it.
            Assert.Equal("second", certificates[1].containerName);
            Assert.Equal("CN=Second", certificates[1].X509Certificate.Subject);
        }

        [Fact]
        public void DeleteByKeyContainerName_RemovesOneContainer()
        {
            _card.AddContainer("keep", "CN=Keep");
            _card.AddContainer("drop", "CN=Drop");

            // Only the named folder is removed; "keep" stays listed.
            Assert.Equal(CommonReturnCode.OK, _processor.DeleteByKeyContainerName(_card.ReaderName, VirtualCard.UserPin, "drop"));
            Assert.Equal(CommonReturnCode.OK, _processor.EnumerateKeyContainers(_card.ReaderName, out List<string> containers));
            Assert.Equal(new[] { "keep" }, containers);
            // Deleting a container that is already gone gives KeyContainerNotFound, not OK.
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.DeleteByKeyContainerName(_card.ReaderName, VirtualCard.UserPin, "drop"));
        }

        [Fact]
        public void DeleteAllKeyContainers_EmptiesTheCard()
        {
            _card.AddContainer("one", "CN=One");
            _card.AddContainer("two", "CN=Two");

            Assert.Equal(CommonReturnCode.OK, _processor.DeleteAllKeyContainers(_card.ReaderName, VirtualCard.UserPin));
            // Only folders are counted, so the card's own files such as atr and serial are not
            // part of this check.
            Assert.Empty(Directory.GetDirectories(_card.ReaderPath));
            // On an empty card the call reports KeyContainerNotFound.
            Assert.Equal(CommonReturnCode.KeyContainerNotFound, _processor.DeleteAllKeyContainers(_card.ReaderName, VirtualCard.UserPin));
        }

        [Fact]
        public void ValidateSmartCardPin_CountsTriesUntilTheCardIsBlocked()
        {
            // Passed by ref so the processor can report the tries left; the starting value is not
            // checked.
            int retries = 0;

            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));
            // The ADMIN type validates against the admin PIN rather than the user PIN.
            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.ADMIN, VirtualCard.AdminPin, ref retries));
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "0000", ref retries));
            // The first wrong user PIN leaves 2, so the user PIN allows three tries.
            Assert.Equal(2, retries);
            // A correct PIN restores the count: the next two wrong PINs leave 1, not 0.
            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));

            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "0000", ref retries));
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "0000", ref retries));
            Assert.Equal(1, retries);
            // The third wrong PIN in a row leaves 0 and reports CardIsBlocked instead of
            // LogonFailed.
            Assert.Equal(CommonReturnCode.CardIsBlocked, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "0000", ref retries));
            Assert.Equal(0, retries);
            // Once blocked, even the correct PIN gets CardIsBlocked.
            Assert.Equal(CommonReturnCode.CardIsBlocked, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));
            // The UNKNOWN user type gives Failed even though the card is blocked at this point.
            Assert.Equal(CommonReturnCode.Failed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.UNKNOWN, VirtualCard.UserPin, ref retries));
        }

        [Fact]
        public void ChangeSmartCardUserPin_ReplacesTheUserPin()
        {
            int retries = 0;

            // A wrong current PIN gives LogonFailed and changes nothing.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ChangeSmartCardUserPin(_card.ReaderName, "0000", "5678"));
            Assert.Equal(CommonReturnCode.OK, _processor.ChangeSmartCardUserPin(_card.ReaderName, VirtualCard.UserPin, "5678"));
            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "5678", ref retries));
            // After the change the old PIN no longer validates.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));
        }

        [Fact]
        public void ChangeSmartCardAdminPin_ReplacesTheAdminPin()
        {
            int retries = 0;

            // A wrong current admin PIN gives LogonFailed and leaves the admin PIN as it was.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ChangeSmartCardAdminPin(_card.ReaderName, "0000", "11112222"));
            Assert.Equal(CommonReturnCode.OK, _processor.ChangeSmartCardAdminPin(_card.ReaderName, VirtualCard.AdminPin, "11112222"));
            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.ADMIN, "11112222", ref retries));
        }

        [Fact]
        public void UnblockSmartCardPin_SetsANewUserPinOnABlockedCard()
        {
            int retries = 0;
            // Writing 0 into the card's tries file blocks the user PIN without spending three
            // wrong PINs.
            File.WriteAllText(Path.Combine(_card.ReaderPath, "tries"), "0");

            // Unblocking needs the admin PIN; a wrong one gives LogonFailed.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.UnblockSmartCardPin(_card.ReaderName, "0000", "4321"));
            Assert.Equal(CommonReturnCode.OK, _processor.UnblockSmartCardPin(_card.ReaderName, VirtualCard.AdminPin, "4321"));
            // After unblocking the count is back at three: one wrong PIN leaves 2.
            Assert.Equal(CommonReturnCode.LogonFailed, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "0000", ref retries));
            Assert.Equal(2, retries);
            Assert.Equal(CommonReturnCode.OK, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, "4321", ref retries));
        }

        [Fact]
        public void LockSmartCard_SpendsTheTriesButNotWithTheRightPin()
        {
            int retries = 0;

            // Given the correct user PIN, locking refuses with PinCannotBeUsed.
            Assert.Equal(CommonReturnCode.PinCannotBeUsed, _processor.LockSmartCard(_card.ReaderName, VirtualCard.UserPin));
            // Without a PIN the tries are spent and CardIsBlocked is reported; the correct PIN is
            // then rejected as well.
            Assert.Equal(CommonReturnCode.CardIsBlocked, _processor.LockSmartCard(_card.ReaderName));
            Assert.Equal(CommonReturnCode.CardIsBlocked, _processor.ValidateSmartCardPin(_card.ReaderName, CMSSCardDLLUserType.USER, VirtualCard.UserPin, ref retries));
        }

        [Fact]
        public void CheckSmartCardContentValidity_ReportsEachContainer()
        {
            _card.AddContainer("complete", "CN=Complete");

            // A container with key and certificate counts as VALID and reports the AT_SIGNATURE
            // and CERTDATA flags.
            Assert.Equal(CardContentCMSValidity.VALID, _processor.CheckSmartCardContentValidity(_card.ReaderName, out List<HSKEYCONTINFO> infos));
            Assert.Equal("complete", Assert.Single(infos).containerName);
            Assert.Equal(KeyContainerInfoFlags.AT_SIGNATURE | KeyContainerInfoFlags.CERTDATA, infos[0].containerFlags);

            // CreateKeyPairAndCSR leaves a key without a certificate, which turns the whole card
            // CERTIFICATE_MISSING.
            Assert.Equal(CommonReturnCode.OK, _processor.CreateKeyPairAndCSR(_card.ReaderName, "pending", VirtualCard.UserPin, CMSCertificateType.AT_KEYEXCHANGE, 2048, "CN=Pending", out string csr));
            CardContentCMSValidity validity = _processor.CheckSmartCardContentValidity(_card.ReaderName, out infos);
            Assert.Equal(CardContentCMSValidity.CERTIFICATE_MISSING, validity);
            Assert.Equal(CommonReturnCode.EMAYBEINVALIDSC, CardContentValidityUtil.ErrorToCommonReturnCode(validity));
            // infos[1] is "pending" because "complete" sorts before it; its flags lack CERTDATA.
            Assert.Equal(KeyContainerInfoFlags.AT_KEYEXCHANGE, infos[1].containerFlags);
            // For an unknown reader the failure comes back as the negated CommonReturnCode cast
            // into the validity enum, here minus Failed.
            Assert.Equal((CardContentCMSValidity)(-(int)CommonReturnCode.Failed), _processor.CheckSmartCardContentValidity("No Such Reader", out infos));
        }

        [Fact]
        public void LegacyLogFilePath_GetsALineACall()
        {
            string logPath = Path.Combine(_card.ReaderPath, "legacy.log");
            ISCardMiddlewareProcessor processor = new CMSSCardDLLMW();

            // A LegacyLogFilePath entry in the settings turns on a log file with one line per
            // call.
            Assert.Equal(CommonReturnCode.OK, processor.InitializeProcessor(new Dictionary<string, string> { { "LegacyLogFilePath", logPath } }));
            processor.GetSCardATR(_card.ReaderName, out string atr);
            processor.GetSmartCardSerialNumber("No Such Reader", out string serial);
            processor.UninitializeProcessor();

            // Each line holds the method name and numeric result: the successful ATR read logs 0
            // and the serial read on an unknown reader logs a different code, while initialize and
            // uninitialize add no lines.
            Assert.Equal(new[] { "GetSCardATR returned 0", "GetSmartCardSerialNumber returned 1" }, File.ReadAllLines(logPath));
        }

        [Fact]
        public void UnsupportedCalls_SaySo()
        {
            // These features report NotSupported or their enum's UNSUPPORTED value rather than
            // throwing.
            Assert.Equal(CommonReturnCode.NotSupported, _processor.SetP11Mode(true));
            Assert.Equal(CMSSCardDLLP11Mode.UNSUPPORTED, _processor.GetP11Mode());
            Assert.Equal(CommonReturnCode.NotSupported, _processor.GetActiveApplet(out IAppletInfo applet));
            // applet is whatever GetActiveApplet gave out; SetActiveApplet reports NotSupported
            // regardless.
            Assert.Equal(CommonReturnCode.NotSupported, _processor.SetActiveApplet(applet));
            Assert.Equal(SCardCacheClearResult.UNSUPPORTED, _processor.ClearMinidriverCache(_card.ReaderName, VirtualCard.UserPin));
            Assert.Equal(SmartCardRepairStatus.UNSUPPORTED, _processor.RepairSmartCard(_card.ReaderName, VirtualCard.UserPin));
        }
    }
}
