/*
 * Provides a base card processor whose virtual methods a derived class can override. Applet
 * lookups read the active applet definition from the ISCardInfo passed to the constructor. Serial
 * number and file version come from fixed defaults set in the constructor. Certificate and key
 * container queries go to CryptoAPI, either through a path built from the reader and container
 * names or by enumerating the card content. PIN, import, deletion, ATR, reader listing and repair
 * operations answer ENOTSUP or UNSUPPORTED. Initialization only toggles a flag, and no method here
 * checks it first.
 */
namespace SCardMWInterface
{
    using HSSmartCardProcessor;
    using HSUtils;
    using NLog;
    using SmartCardInfo;
    using System;
    using System.Collections.Generic;	
	using HSCryptoAPI;
	using System.Security.Cryptography.X509Certificates;

	public class GenericMWSCard : ISCardMiddlewareProcessor, ISCardProcessor
    {
        /// <summary>
        /// Backs ProcessorFlags. It is separate from _flags, which backs Flags, so setting one
        /// property leaves the other unchanged.
        /// </summary>
        protected SCardProcessorFlags _procFlags;
        /// <summary>
        /// Returned by SupportMask. Nothing in this class assigns it, so it keeps its default
        /// unless a derived class sets it.
        /// </summary>
        protected SCardDLLSupportsMask _supportMask;
        protected SCardProcessorFlags _flags;
        protected ISCardInfo _cardInfo;
        protected bool _isInitialized;
        protected bool _readOnly;
        protected string _strVersion;
        protected int _versionNo;
        protected string _serialNumber;

        /// <summary>
        /// The card info is stored without a null check. A null value only fails later, when an
        /// applet member dereferences _cardInfo.
        /// </summary>
        public GenericMWSCard(ISCardInfo cardInfo)
        {
            _cardInfo = cardInfo;
            // This default is what GetSmartCardSerialNumber reports for any reader name.
            _serialNumber = "000000000000";
            // These two defaults are what the two GetFileVersion overloads return, whatever file
            // path is given.
            _strVersion = "1.0";
            _versionNo = 1;					
			// Starts read-only, and nothing in this class changes the value.
			_readOnly = true;
		}

        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
        }

        public ISCardProcessorPlugin Parent
        {
            get;
            set;
        }

        public SCardProcessorFlags ProcessorFlags
        {
            get
            {
                return _procFlags;
            }

            set
            {
                _procFlags = value;
            }
        }

        /// <summary>
        /// Ignores the arguments and always reports OK. A second call just leaves the flag set.
        /// </summary>
        public virtual CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
        {
            _isInitialized = true;
            return CommonReturnCode.OK;
        }

        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
        }

        /// <summary>
        /// Clears the flag and always reports OK, even if the processor was never initialized.
        /// </summary>
        public virtual CommonReturnCode UninitializeProcessor()
        {
            _isInitialized = false;
            return CommonReturnCode.OK;
        }

        public SCardProcessorFlags Flags
        {
            get
            {
                return _flags;
            }

            set
            {
                _flags = value;
            }
        }

        /// <summary>
        /// This get-only auto property has no initializer, so it reads null here. GetCardType below
        /// reads 0.
        /// </summary>
        public string GetCardTypeString
        {
            get;
        }

        public uint GetCardType
        {
            get;
        }

        /// <summary>
        /// Returns the first applet of the active definition. An empty applet list makes the
        /// indexer throw instead of returning an error code.
        /// </summary>
        public virtual CommonReturnCode GetActiveApplet(out IAppletInfo appletInfo, string logFilePath = null)
        {
            appletInfo = _cardInfo.CardFeatures.ActiveAppletDefinition.Applets[0];
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// Changing the applet is not supported, so the first applet stays the one GetActiveApplet
        /// reports.
        /// </summary>
        public virtual CommonReturnCode SetActiveApplet(IAppletInfo appletInfo, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        /// <summary>
        /// Returns the live list from the card info, not a copy, so callers that modify it change
        /// what the other applet members see.
        /// </summary>
        public virtual List<IAppletInfo> Applets
        {
            get
            {
                return _cardInfo.CardFeatures.ActiveAppletDefinition.Applets;
            }
        }

        public virtual SCardDLLSupportsMask SupportMask
        {
            get
            {
                return _supportMask;
            }
        }

        public virtual IAppletInfo GetAppletInfoByID(int appletID)
        {
            IAppletInfo appletInfo = null;
            try
            {
                // The null-conditional gives null when the applet list is null. Find gives the
                // first applet with a matching ID, or null if none matches.
                appletInfo = _cardInfo.CardFeatures.ActiveAppletDefinition.Applets?.Find(a => a.ID == appletID);
            }
            catch(Exception e)
            {
                // Any exception, such as one from a missing CardFeatures, is logged and turned
                // into a null result rather than rethrown.
                appletInfo = null;
                var logException = "Exception occurred - " + e.Message + ".";
                LogManager.GetCurrentClassLogger()?.Error(logException);
            }

            return appletInfo;
        }

        /// <summary>
        /// P11 mode cannot be switched here, and GetP11Mode below reports UNSUPPORTED to match.
        /// </summary>
        public virtual CommonReturnCode SetP11Mode(bool onOff, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CMSSCardDLLP11Mode GetP11Mode(string logFilePath = null)
        {
            return CMSSCardDLLP11Mode.UNSUPPORTED;
        }

        public virtual CommonReturnCode GetFileVersion(string filePath, out string versionNo, string logFilePath = null)
        {
            versionNo = _strVersion;
            return CommonReturnCode.OK;
        }

        public virtual CommonReturnCode GetFileVersion(string filePath, out int versionNo, string logFilePath = null)
        {
            versionNo = _versionNo;
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// Both ATR overloads clear the output and report ENOTSUP.
        /// </summary>
        public virtual CommonReturnCode GetSCardATR(string readerName, out string ATR, string logFilePath = null)
        {
            ATR = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode GetSCardATR(string readerName, out byte[] ATR, string logFilePath = null)
        {
            ATR = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode GetListOfSmartCardReaders(out List<string> cardReaders, string logFilePath = null)
        {
            cardReaders = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode GetSmartCardSerialNumber(string readerName, out string cardSerialNo, string logFilePath = null)
        {
            cardSerialNo = _serialNumber;
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// Key generation, bulk deletion and every ImportCertificate overload below report ENOTSUP
        /// without touching the card.
        /// </summary>
        public virtual CommonReturnCode CreateKeyPairAndCSR(string readerName, string keyContainerName, string userPin,
                                        CMSCertificateType certType, uint keySize, string CDN, out string CSR, string logFilePath = null)
        {
            CSR = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode DeleteAllKeyContainers(string readerName, string userPin, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ImportCertificate(string readerName, string keyContianerName, string userPin, byte[] certData, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ImportCertificate(string readerName, string certificateName, string keyContianerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ImportCertificate(string readerName, string keyContianerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        /// <summary>
        /// Both overloads null their outputs and report ENOTSUP.
        /// </summary>
        public virtual CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out string outSubject, out byte[] certificateData, string logFilePath = null)
        {
            certificateData = null;
            outSubject = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out string outSubject, out CertifcateContainer certificateContainer, string logFilePath = null)
        {
            certificateContainer = null;
            outSubject = null;
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode DeleteByKeyContainerName(string readerName, string pinCode, string containerName, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        /// <summary>
        /// Reads the certificate for one container and returns its raw bytes plus its subject DN.
        /// Both outputs are null unless every step succeeds.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out byte[] certificateData, out string subjectBuffer, string logFilePath = null)
        {
            CommonReturnCode retVal = CommonReturnCode.OK;            
            subjectBuffer = null;
            byte[] rawCertBytes = null;
            string subjectDN = null;

            try
            {
                // The container path puts the reader and container names after a device prefix.
                // For reader "R1" and container "C", the string passed is \\.\R1\C.
                retVal = CryptoAPI.GetCertificateByKeyContainer("\\\\.\\" + readerName + "\\" + keyContainerName, out rawCertBytes);
                if (retVal == CommonReturnCode.OK)
                {
                    using X509Certificate2 cert = new X509Certificate2(rawCertBytes);
                    subjectDN = cert.Subject;
                }
            }
            catch (Exception e)
            {
                var logException = string.Empty;
                rawCertBytes = null;
                subjectDN = null;

                // The comparison matches the exact type, so an exception derived from
                // CommonException takes the generic branch and keeps the current retVal.
                if (e.GetType() == typeof(CommonException))
                {
                    logException = "Common Exception occurred - " + e.Message;
                    retVal = (e as CommonException).returnCode;
                }
                else
                {
                    logException = "Exception occurred - " + e.Message;
                }

                // If the failure happened after CryptoAPI returned OK, or the exception carried
                // OK, EFAULT is reported instead. A caught exception therefore never yields OK.
                if(retVal == CommonReturnCode.OK)
                {
                    retVal = CommonReturnCode.EFAULT;
                }

                LogManager.GetCurrentClassLogger().Error(logException);                
            }
            finally
            {
                // The outputs are assigned once, here, from the locals. The catch block nulled
                // those locals, so failures hand back null for both.
                subjectBuffer = subjectDN;
                certificateData = rawCertBytes;
            }

            return retVal;
        }

        /// <summary>
        /// Works like the byte-array overload, but returns a CertifcateContainer that bundles the
        /// container name, parsed certificate and raw bytes.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out CertifcateContainer certificateContainer, out string subjectBuffer, string logFilePath = null)
        {
            CommonReturnCode retVal = CommonReturnCode.OK;
            certificateContainer = null;
            subjectBuffer = null;
            string subjectDN = null;

            try
            {
                byte[] certData;
                retVal = CryptoAPI.GetCertificateByKeyContainer("\\\\.\\" + readerName + "\\" + keyContainerName, out certData);
                if (retVal == CommonReturnCode.OK)
                {
                    certificateContainer = new CertifcateContainer();
                    certificateContainer.containerName = keyContainerName;
                    // The container object is created before parsing. If parsing throws, the catch
                    // nulls it, so a partly filled container never reaches the caller.
                    certificateContainer.X509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certData);
                    certificateContainer.rawCertificateData = certData;
                    subjectDN = certificateContainer.X509Certificate.Subject;                    
                }
            }
            catch (Exception e)
            {
                var logException = string.Empty;
                certificateContainer = null;
                subjectBuffer = null;

                if (e.GetType() == typeof(CommonException))
                {
                    logException = "Common Exception occurred - " + e.Message;
                    retVal = (e as CommonException).returnCode;
                }
                else
                {
                    logException = "Exception occurred - " + e.Message;
                }

                if (retVal == CommonReturnCode.OK)
                {
                    retVal = CommonReturnCode.EFAULT;
                }

                LogManager.GetCurrentClassLogger().Error(logException);
            }
            finally
            {
                // subjectDN is only set after the container is fully built, so after any exception
                // this assigns null.
                subjectBuffer = subjectDN;
            }

            return retVal;
        }

        /// <summary>
        /// Passes CryptoAPI's result straight through, with no catch, so any exception reaches the
        /// caller.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out byte[] certificateData, string logFilePath = null)
        {
            return CryptoAPI.GetCertificateByKeyContainer("\\\\.\\" + readerName + "\\" + keyContainerName, out certificateData);
        }

        /// <summary>
        /// Follows the container-returning overload above without the subject output. On failure
        /// the container is null and the code is the exception's code or EFAULT.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out CertifcateContainer certificateContainer, string logFilePath = null)
        {
            CommonReturnCode retVal = CommonReturnCode.OK;
            certificateContainer = null;

            try
            {
                byte[] certData;
                retVal = CryptoAPI.GetCertificateByKeyContainer("\\\\.\\" + readerName + "\\" + keyContainerName, out certData);
                if (retVal == CommonReturnCode.OK)
                {
                    certificateContainer = new CertifcateContainer();
                    certificateContainer.containerName = keyContainerName;
                    certificateContainer.X509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certData);
                    certificateContainer.rawCertificateData = certData;                    
                }
            }
            catch (Exception e)
            {
                var logException = string.Empty;
                certificateContainer = null;

                if (e.GetType() == typeof(CommonException))
                {
                    logException = "Common Exception occurred - " + e.Message;
                    retVal = (e as CommonException).returnCode;
                }
                else
                {
                    logException = "Exception occurred - " + e.Message;
                }

                if (retVal == CommonReturnCode.OK)
                {
                    retVal = CommonReturnCode.EFAULT;
                }

                LogManager.GetCurrentClassLogger().Error(logException);
            }

            return retVal;
        }

        public virtual CommonReturnCode EnumerateKeyContainers(string readerName, out List<string> keyContainers, string logFilePath = null)
        {
            keyContainers = null;
            CommonReturnCode retVal;
            List<CryptoCardContent> cardContentFiles;

            // Certificates are skipped during enumeration because only the container names are
            // needed.
            retVal = CryptoAPI.EnumerateSmartCardContent(readerName, out cardContentFiles, CryptoCardContentFlags.CCF_SKIP_CERT_LOAD);

            if (retVal == CommonReturnCode.OK)
            {
                // A successful call on a card with no content gives an empty list, not null. On
                // any non-OK code the output stays null.
                keyContainers = new List<string>();
                foreach (var cont in cardContentFiles)
                {
                    // Names are added in enumeration order without deduplication.
                    keyContainers.Add(cont.containerName);
                }
            }

            return retVal;
        }

        public virtual CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<byte[]> certificates, string logFilePath = null)
        {
            certificates = null;
            CommonReturnCode retVal;
            List<CryptoCardContent> cardContentFiles;

            // Keeps raw certificate data and restricts enumeration to X509 certificate objects,
            // since only the bytes are returned.
            retVal = CryptoAPI.EnumerateSmartCardContent(readerName, out cardContentFiles, CryptoCardContentFlags.CCF_KEEP_CERT_RAW_DATA |
                                    CryptoCardContentFlags.CCF_LOAD_ONLY_X509_CERT_OBJECTS);

            if (retVal == CommonReturnCode.OK)
            {
                certificates = new List<byte[]>();
                foreach (var cont in cardContentFiles)
                {
                    // Each certificate is copied into a new array, so the returned arrays do not
                    // share storage with the enumeration results.
                    var certData = new byte[cont.certificateData.Length];
                    cont.certificateData.CopyTo(certData, 0);
                    certificates.Add(certData);
                }
            }

            return retVal;
        }

        public virtual CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<CertifcateContainer> certificates, string logFilePath = null)
        {
            certificates = null;
            CommonReturnCode retVal;
            List<CryptoCardContent> cardContentFiles;

            // Adds CCF_SKIP_KEY_CONT_UID to the raw-data and X509-only flags used by the
            // byte-array overload.
            retVal = CryptoAPI.EnumerateSmartCardContent(readerName, out cardContentFiles, CryptoCardContentFlags.CCF_KEEP_CERT_RAW_DATA |
                                    CryptoCardContentFlags.CCF_LOAD_ONLY_X509_CERT_OBJECTS | CryptoCardContentFlags.CCF_SKIP_KEY_CONT_UID);

            if (retVal == CommonReturnCode.OK)
            {
                certificates = new List<CertifcateContainer>();
                foreach (var cont in cardContentFiles)
                {
                    var certData = new byte[cont.certificateData.Length];
                    cont.certificateData.CopyTo(certData, 0);

                    // The raw bytes are a fresh copy, but the X509Certificate is the object taken
                    // from the enumeration entry.
                    CertifcateContainer certificateContainer = new CertifcateContainer
                    {
                        containerName = cont.containerName,
                        X509Certificate = cont.certificate,
                        rawCertificateData = certData
                    };

                    certificates.Add(certificateContainer);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Locking and every PIN operation below report ENOTSUP. ValidateSmartCardPin leaves its
        /// retries argument unchanged.
        /// </summary>
        public virtual CommonReturnCode LockSmartCard(string readerName, string pinNumber, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ValidateSmartCardPin(string readerName, CMSSCardDLLUserType userType, string pinNumber, ref int retries, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ChangeSmartCardUserPin(string readerName, string currentPin, string newPin, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode ChangeSmartCardAdminPin(string readerName, string currentPin, string newPin, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        public virtual CommonReturnCode UnblockSmartCardPin(string readerName, string adminPin, string unblockPin, string logFilePath = null)
        {
            return CommonReturnCode.ENOTSUP;
        }

        /// <summary>
        /// Reports UNSUPPORTED with a null list. CardContentValidityUtil.ErrorToCommonReturnCode
        /// can turn that result into a CommonReturnCode.
        /// </summary>
        public virtual CardContentCMSValidity CheckSmartCardContentValidity(string readerName, out List<HSKEYCONTINFO> keyContInfoList, string logFilePath = null)
        {
            keyContInfoList = null;
            return CardContentCMSValidity.UNSUPPORTED;
        }

        /// <summary>
        /// Cache clearing and RepairSmartCard below both report their enum's UNSUPPORTED value.
        /// </summary>
        public virtual SmartCardCacheClearance.SCardCacheClearResult ClearMinidriverCache(string readerName, string pinNumber, string logFilePath = null)
        {
            return SmartCardCacheClearance.SCardCacheClearResult.UNSUPPORTED;
        }

        public virtual SmartCardRepairDetails.SmartCardRepairStatus RepairSmartCard(string readerName, string pinNumber, string logFilePath = null)
        {
            return SmartCardRepairDetails.SmartCardRepairStatus.UNSUPPORTED;
        }
    }
}
