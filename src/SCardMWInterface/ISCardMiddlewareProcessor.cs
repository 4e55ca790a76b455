using HSSmartCardProcessor;
using HSUtils;
using SmartCardCacheClearance;
using SmartCardInfo;
using SmartCardRepairDetails;
using System;
using System.Collections.Generic;

namespace SCardMWInterface
{
    /// <summary> Enum the bits of info that are stored in the key info returned from the authentication code of the SCard DLL. </summary>
    public enum KeyContainerInfoFlags : uint
    {
        /// <summary>
        /// The values here are not all single bits. CCCA_VALID (0x0005) has the same bits as
        /// AT_SIGNATURE | CERTDATA (0x0001 | 0x0004), and AUTHCHA_VALID (0x0006) has the same bits
        /// as AT_KEYEXCHANGE | CERTDATA (0x0002 | 0x0004). A mask test such as (flags &amp;
        /// CCCA_VALID) == CCCA_VALID therefore needs both bits set. NO_CONTENT is zero, so it can
        /// only be tested with equality, never with a mask.
        /// </summary>
        NO_CONTENT = 0x0000,
        /// <summary>
        /// Bit 0x0001. It is also part of CCCA_VALID.
        /// </summary>
        AT_SIGNATURE = 0x0001,
        /// <summary>
        /// Bit 0x0002. It is also part of AUTHCHA_VALID.
        /// </summary>
        AT_KEYEXCHANGE = 0x0002,
        /// <summary>
        /// Bit 0x0004. It is shared by both CCCA_VALID and AUTHCHA_VALID, so it is set whenever
        /// either of them is.
        /// </summary>
        CERTDATA = 0x0004,
        /// <summary>
        /// Equal to AT_SIGNATURE | CERTDATA. Changing this value or either of those bits changes
        /// what the combined value matches.
        /// </summary>
        CCCA_VALID = 0x0005,
        /// <summary>
        /// Equal to AT_KEYEXCHANGE | CERTDATA. Changing this value or either of those bits changes
        /// what the combined value matches.
        /// </summary>
        AUTHCHA_VALID = 0x0006,
    }

    /// <summary>
    /// The handler returns a status code and reports the certificate type of the named key
    /// container on the named reader through outType. Read outType only after checking the status.
    /// </summary>
    public delegate CommonReturnCode OnGetSmartCardKeyContainerKeySpecDelegate(string readerName, string keyContainerName, out CMSCertificateType outType);

    /// <summary>
    /// Each feature is its own bit, so a DLL may report several at once. For example, PKCS11 |
    /// CACHE_CLEARANCE is 0x00000006. STANDARD_SMARTCARD is zero and means no feature bits are set.
    /// Enum.HasFlag(STANDARD_SMARTCARD) is always true, so test it with equality instead.
    /// </summary>
    public enum SCardDLLSupportsMask : uint
    {
        /// <summary> Smart card conventional single applet. </summary>
        STANDARD_SMARTCARD = 0x00000000,
        /// <summary> SCard DLL supports multiple applets. </summary>
        MULTIPLE_APPLETS = 0x00000001,
        /// <summary> SCard DLL supports the CSP PKCS11 interface. </summary>
        PKCS11 = 0x00000002,
        /// <summary> SCard DLL supports the clearance of smart card cache. </summary>
        CACHE_CLEARANCE = 0x00000004,
        /// <summary> SCard DLL supports the repair of a smart card typically due to an upgrade of GIDS. </summary>
        CARD_REPAIR = 0x00000008,
    }

    /// <summary>
    /// This extends ISCardProcessor with middleware operations. Almost every call takes an optional
    /// logFilePath that defaults to null, and most report their outcome as a CommonReturnCode
    /// rather than by throwing.
    /// </summary>
    public interface ISCardMiddlewareProcessor : ISCardProcessor
    {
        /// <summary> Get the string corresponding to the card type or middleware authentication application type - used for diagnostics. </summary>
        String GetCardTypeString { get; }

        /// <summary> Gets the supported features provided by the middleware. </summary>
        SCardDLLSupportsMask SupportMask { get; }

        /// <summary>
        /// This is the raw numeric card type. GetCardTypeString gives the diagnostic text for the
        /// same card.
        /// </summary>
        uint GetCardType { get; }

        /// <summary>
        /// The applet is reported through appletInfo. Check the returned code before using it.
        /// </summary>
        CommonReturnCode GetActiveApplet(out IAppletInfo appletInfo, string logFilePath = null);

        /// <summary>
        /// This selects the applet that later card operations act on. The returned code says
        /// whether the selection took effect.
        /// </summary>
        CommonReturnCode SetActiveApplet(IAppletInfo appletInfo, string logFilePath = null);

        /// <summary>
        /// This is the applet list exposed by the processor.
        /// </summary>
        List<IAppletInfo> Applets { get; }

        /// <summary>
        /// This returns the applet directly rather than a CommonReturnCode, so a lookup that finds
        /// nothing can only show up in the returned value.
        /// </summary>
        IAppletInfo GetAppletInfoByID(int appletID);


        #region CMSSCardDLLP11# specific API Calls.

        /// <summary> SCard is being used as a P11 module. Enable/disable P11 mode. What is really happening here is that a P11 style PIN is
        /// being calculated from the Serial number which is 16 bytes. </summary>
        CommonReturnCode SetP11Mode(bool onOff, string logFilePath = null);

        /// <summary> Determines if the module is in P11 mode. This means that a 6 digit numeric PIN has to be used in the 16 byte format. </summary>
        CMSSCardDLLP11Mode GetP11Mode(string logFilePath = null);

        #endregion

        /// <summary>
        /// This overload differs from the next one only in the type of its out parameter. The call
        /// site must declare versionNo as string or int; "out var" cannot choose between them.
        /// </summary>
        CommonReturnCode GetFileVersion(string filePath, out string versionNo, string logFilePath = null);

        /// <summary>
        /// This is the integer form of the file version. It is chosen by declaring versionNo as
        /// int.
        /// </summary>
        CommonReturnCode GetFileVersion(string filePath, out int versionNo, string logFilePath = null);

        #region Pcsc Smartcard/reader interactions including on-card serial number reads via HID.

        /// <summary> Get the ATR (Answer To Reset) of the target reader/card in string/ASCII form (not hex). </summary>
        CommonReturnCode GetSCardATR(string readerName, out string ATR, string logFilePath = null);

        /// <summary> Get the ATR (Answer To Reset) of the target reader/card in byte format. </summary>
        CommonReturnCode GetSCardATR(string readerName, out byte[] ATR, string logFilePath = null);

        /// <summary> Enumerate all Smart Card Readers visible to the Windows Smart Card. </summary>
        CommonReturnCode GetListOfSmartCardReaders(out List<String> cardReaders, string logFilePath = null);

        /// <summary> Reads the serial number of the target Smart Card reader. </summary>
        /// <remarks> This is done using direct HID API calls to the target reader to get the on-card serial number.
        /// No reader authentication is required. </remarks>
        CommonReturnCode GetSmartCardSerialNumber(string readerName, out String cardSerialNo, string logFilePath = null);

        #endregion

        #region Smart Card Key Container and Key Pair operations: create key pair + CSR generation.

        /// <summary> Create a key pair in the specified key container and writes a CSR to a file (or writes to memory only if no savePath is specified). </summary>
        /// <param name="readerName"> The name of the target reader. This is a GUID string. </param>
        /// <param name="keyContainerName">Name of the target key container, typically corresponding to the current certificate file path.</param>
        /// <param name="userPin"> The user PIN string. </param>
        /// <param name="certType"> The cert type (signature or key exchange). </param>
        /// <param name="CDN"> A distinguished string corresponding to the input value.</param>
        /// <param name="keySize"> The size of the key to be created. </param>
        /// <param name="CSR"> The CSR as a Base64 string. This will be not be encoded if WriteCSRToFile specifies an output file. </param>
        /// <returns> CommonReturnCode::SUCCESS if all went ok, else one of the many error codes or CommonReturnCode::INVALID for other failures. </returns>
        /// <remarks> All of the keys held in the smart card are have an object identifier (OID) within the GARRADEX namespace. All of the key container names may the prefix ('OID.1.2.840.113556.1.8000.2554') removed. </remarks>
        CommonReturnCode CreateKeyPairAndCSR(string readerName, string keyContainerName, string userPin, CMSCertificateType certType, uint keySize, String CDN, out String CSR, string logFilePath = null);

        /// <summary> Delete all key containers in the smart card. The key containers are only actually deleted if the target key container is empty. </summary>
        /// <returns> CommonReturnCode::SUCCESS if all key containers are successfully deleted. </returns>
        CommonReturnCode DeleteAllKeyContainers(string readerName, string userPin, string logFilePath = null);

        #endregion

        #region Smart Card Key Container certificate import - various options allow the embedded certificate file's extension to be specified. + certificate reads.

        /// <summary> Import a certificate the file data or the input buffer's data pending on format. </summary>
        /// <param name="certificateName"> The name is the original certificate file name, not the path. This is stored inside the smart card's key container. 
        /// Use Path.GetFileName() to trim the file path. </param>
        /// <param name="keyContianerName"> The key contain name. </param>
        /// <param name="certData"> Certificate data formatted in DER or PEM format, or data that can be converted into such certificate data. </param>
        /// <param name="certType"> The certificate format filetype. </param>
        CommonReturnCode ImportCertificate(string readerName, string certificateName, string keyContianerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null);

        /// <summary>
        /// This is the same import as the overload above but without certificateName, so no
        /// certificate file name is passed in. certType still selects the format of certData.
        /// </summary>
        CommonReturnCode ImportCertificate(string readerName, string keyContianerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null);

        /// <summary> Import a x509 Certificate File into the specifed Smart Card Key Container. </summary>
        /// <param name="readerName"> The reader name. </param>
        /// <param name="keyContianerName">The target smart card container.</param>
        /// <param name="userPin">The user pin.</param>
        /// <param name="certData">The certificate file data.</param>
        CommonReturnCode ImportCertificate(string readerName, string keyContianerName, string userPin, byte[] certData, string logFilePath = null);

        /// <summary> Get the Full detail of the matching GARRADEX certificate. </summary>
        CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out String outSubject, out byte[] certificateData, string logFilePath = null);

        /// <summary> Get the Full detail of the matching GARRADEX certificate. </summary>
        CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out String outSubject, out CertifcateContainer certificateContainer, string logFilePath = null);

        /// <summary> Delete the specified key container from a target smart card. </summary>
        /// <param name="readerName"> The target smart card reader name. </param>
        /// <param name="pinCode"> The user/admin PIN code. </param>
        /// <param name="containerName"> The target key container name. </param>
        CommonReturnCode DeleteByKeyContainerName(string readerName, string pinCode, string containerName, string logFilePath = null);

        /// <summary> Get the details of the certificate corresponding to the target keyContainerName. </summary>
        /// <param name="readerName"> The name of the target reader.</param>
        /// <param name="keyContainerName"> The name of the key container.</param>
        /// <param name="certificateData"> The DER encoded certificate.</param>
        /// <param name="subjectBuffer"> The subject string buffer. </param>
        /// <returns> CommonReturnCode.SUCCESS... </returns>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out byte[] certificateData, out String subjectBuffer, string logFilePath = null);

        /// <summary> Get the details of the certificate corresponding to the target keyContainerName. </summary>
        /// <param name="readerName"> The name of the target reader.</param>
        /// <param name="keyContainerName"> The name of the key container.</param>
        /// <param name="certificateData"> The DER encoded certificate.</param>
        /// <returns> CommonReturnCode.SUCCESS... </returns>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out byte[] certificateData, string logFilePath = null);

        /// <summary> Get the details of the certificate corresponding to the target keyContainerName. Use this version if you want to examine the certificate imported file path if this is the case, i.e the certificate was imported from a PEM or DER file rather than the Cert Manager. </summary>
        /// <param name="readerName"> The name of the target reader.</param>
        /// <param name="keyContainerName"> The name of the key container.</param>
        /// <param name="pinNumber"> The user/admin pin. </param>
        /// <param name="certificateContainer"> The target certificate. </param>
        /// <param name="subjectBuffer"> The subject string buffer. </param>
        /// <returns> CommonReturnCode.SUCCESS... </returns>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out CertifcateContainer certificateContainer, out String subjectBuffer, string logFilePath = null);

        /// <summary> Get the details of the certificate corresponding to the target keyContainerName. Use this version if you want to examine the certificate imported file path if this is the case, i.e the certificate was imported from a PEM or DER file rather than the Cert Manager. </summary>
        /// <param name="readerName"> The name of the target reader.</param>
        /// <param name="keyContainerName"> The name of the key container.</param>
        /// <param name="certificateContainer"> The target certificate. </param>
        /// <returns> CommonReturnCode.SUCCESS... </returns>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out CertifcateContainer certificateContainer, string logFilePath = null);

        /// <summary> Get all the key containers in the HSCRYPTO_SCARD module </summary>
        CommonReturnCode EnumerateKeyContainers(string readerName, out List<string> keyContainers, string logFilePath = null);

        /// <summary> Gets all certificates in the smart card. </summary>
        CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<byte[]> certificates, string logFilePath = null);

        /// <summary> Gets all certificates in the smart card. </summary>
        CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<CertifcateContainer> certificates, string logFilePath = null);

        /// <summary> Locks the target smart card specified by the target reader. </summary>
        /// <param name="readerName">The target reader name.</param>
        CommonReturnCode LockSmartCard(string readerName, string pinNumber = null, string logFilePath = null);

        /// <summary> Validate the pin code of the target smart card. </summary>
        /// <param name="retries"> The number of retries remaining if the authentication fails else +ve indicates the user type. </param>
        CommonReturnCode ValidateSmartCardPin(string readerName, CMSSCardDLLUserType userType, string pinNumber, ref int retries, string logFilePath = null);

        /// <summary> Change the pin of the target smart card. </summary>
        CommonReturnCode ChangeSmartCardUserPin(string readerName, string currentPin, string newPin, string logFilePath = null);

        /// <summary> Change the admin pin of the target smart card. </summary>
        CommonReturnCode ChangeSmartCardAdminPin(string readerName, string currentPin, string newPin, string logFilePath = null);

        /// <summary> Unblock the user pin. </summary>
        /// <param name="readerName"> The target smart card reader name. </param>
        /// <param name="adminPin"> The administrative pin. </param>
        /// <param name="unblockPin"> The new user pin. </param>
        CommonReturnCode UnblockSmartCardPin(string readerName, string adminPin, string unblockPin, string logFilePath = null);

        #endregion

        /// <summary>
        /// The validity is returned directly, not as a CommonReturnCode. Per-container details come
        /// back through keyContInfoList.
        /// </summary>
        CardContentCMSValidity CheckSmartCardContentValidity(string readerName, out List<HSKEYCONTINFO> keyContInfoList, string logFilePath = null);

        /// <summary> Smart Card caching in the minidriver causes issues. This function clears down the cache. </summary>
        /// <remarks> A good example of this is if you are updating the a CCCA certificate which you then attempt to
        /// use but it is not seen because the cache has cached a previous version of the certificate. </remarks>
        SCardCacheClearResult ClearMinidriverCache(string readerName, string pinNumber, string logFilePath = null);

        /// <summary>
        /// This matches the CARD_REPAIR bit of SupportMask, which states whether the DLL supports
        /// repairing a card. The outcome is a SmartCardRepairStatus rather than a CommonReturnCode.
        /// </summary>
        SmartCardRepairStatus RepairSmartCard(string readerName, string pinNumber, string logFilePath = null);
    }
}
