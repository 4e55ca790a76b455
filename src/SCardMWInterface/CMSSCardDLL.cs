/*
 * Most methods here wrap one of the inherited onCPP card calls behind a uniform interface that
 * returns a status code instead of throwing. Each of them follows the same path: check the
 * arguments, replace the caller's log path with the one captured at initialization when that is
 * set, call the matching onCPP method, and turn any non-OK result or thrown exception into a
 * logged error and a CommonReturnCode. Several overloads build on others, either wrapping raw
 * certificate bytes in CertifcateContainer objects with a parsed X509Certificate2 or walking every
 * key container to collect certificates. InitializeProcessor loads the library and records the
 * legacy log path. ValidateSmartCardPin, the two PIN-change methods and UnblockSmartCardPin also
 * refuse to run until the base class reports the library as loaded.
 */
using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;
using NLog;
using HSSmartCardProcessor;
using HSCryptoAPI;
using System.Security.Cryptography.X509Certificates;
using SmartCardCacheClearance;
using SmartCardRepairDetails;

namespace SCardMWInterface
{
    /// <summary>
    /// Abstract base for card-type processors. Subclasses supply the card type, the support mask
    /// and any overrides of the virtual operations, while the inherited onCPP methods are what
    /// reach the card.
    /// </summary>
    public abstract class CMSSCardDLL : CMSSCardCommonCPPCore, ISCardMiddlewareProcessor, ISCardProcessor
    {
        /// <summary>
        /// Backs ReadOnly. Nothing in this class assigns it, so its value comes from a subclass or
        /// stays at the default false.
        /// </summary>
        protected bool _readOnly;
        /// <summary>
        /// Set only after LoadLibrary returns OK in InitializeProcessor. UninitializeProcessor
        /// clears it whatever UnloadLibrary returns.
        /// </summary>
        protected bool _initialized;
        protected SCardProcessorFlags _procFlags;

        /// <summary>
        /// Created empty in the constructor and returned as is by Applets, so callers and
        /// subclasses share and can change the same list that GetAppletInfoByID searches.
        /// </summary>
        protected List<IAppletInfo> _applets;
        /// <summary>
        /// When a subclass sets this delegate, the ImportCertificate overload without a certificate
        /// type uses it to find the key spec instead of querying the CSP through
        /// GetKeyContainerKeySpec.
        /// </summary>
        protected OnGetSmartCardKeyContainerKeySpecDelegate _onGetSmartCardKeyContainerKeySpec;

        /// <summary>
        /// The card-type identity and the support mask are supplied by each concrete subclass.
        /// </summary>
        public abstract string GetCardTypeString { get; }
        public abstract uint GetCardType { get; }

        /// <summary>
        /// Captured from the LegacyLogFilePath initialization argument. Once it is non-blank, it
        /// replaces the logFilePath argument in every method that checks it, so per-call log paths
        /// have no effect.
        /// </summary>
        protected string _legacyLogFilePath = string.Empty;
        public abstract SCardDLLSupportsMask SupportMask { get; }

        /// <summary>
        /// Marks the processor uninitialized and starts with an empty applet list; the base
        /// constructor runs first.
        /// </summary>
        public CMSSCardDLL() : base()
        {
            _initialized = false;
            _applets = new List<IAppletInfo>();
        }

        /// <summary>
        /// True only between a successful InitializeProcessor and the next UninitializeProcessor.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return (_initialized);
            }
        }

        public bool ReadOnly
        {
            get
            {
                return (_readOnly);
            }
        }

        public ISCardProcessorPlugin Parent { get; set; }

        /// <summary>
        /// A plain get and set over _procFlags with no check of the value.
        /// </summary>
        public SCardProcessorFlags ProcessorFlags
        {
            get
            {
                return (_procFlags);
            }
            set
            {
                _procFlags = value;
            }
        }

        /// <summary>
        /// Reads the optional LegacyLogFilePath argument, then loads the library through the
        /// inherited LoadLibrary and marks the processor initialized only when that returns OK. A
        /// null or empty dictionary skips the argument read and leaves any legacy path from an
        /// earlier call in place.
        /// </summary>
        public virtual CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            if ((initializeArguments != null) &&
                (initializeArguments.Count > 0))
            {
                // The value is stored as given, even if it is blank. A blank value leaves per-call
                // log paths in effect, because every method tests it with IsNullOrWhiteSpace.
                if (initializeArguments.ContainsKey("LegacyLogFilePath") == true)
                {
                    _legacyLogFilePath = initializeArguments["LegacyLogFilePath"]; 
                }
            }

            // LoadLibrary's code is returned unchanged and is the caller's only signal of failure;
            // on failure _initialized stays false.
            returnCode = LoadLibrary();

            if (returnCode == CommonReturnCode.OK)
            {
                _initialized = true;
            }

            return (returnCode);
        }

        /// <summary>
        /// Unloads the library and clears _initialized even when UnloadLibrary fails, returning
        /// UnloadLibrary's code. _legacyLogFilePath is kept for the next InitializeProcessor.
        /// </summary>
        public virtual CommonReturnCode UninitializeProcessor()
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            returnCode = UnloadLibrary();
            _initialized = false;
            return (returnCode);
        }

        /// <summary>
        /// Default for card types without this mode: it reports NotSupported and changes nothing.
        /// Subclasses override it together with GetP11Mode.
        /// </summary>
        public virtual CommonReturnCode SetP11Mode(bool onOff, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.NotSupported;
            return (returnCode);
        }

        /// <summary>
        /// Returns UNSUPPORTED unless a subclass overrides it.
        /// </summary>
        public virtual CMSSCardDLLP11Mode GetP11Mode(string logFilePath = null)
        {
            CMSSCardDLLP11Mode mode = CMSSCardDLLP11Mode.UNSUPPORTED;
            return (mode);
        }

        /// <summary>
        /// By default there is no active applet and the result is NotSupported. Because the out
        /// value is null, callers must check the code before using it.
        /// </summary>
        public virtual CommonReturnCode GetActiveApplet(out IAppletInfo appletInfo, string logFilePath = null)
        {
            appletInfo = null;            
            return (CommonReturnCode.NotSupported);
        }

        /// <summary>
        /// Default: returns NotSupported without looking at the applet passed in.
        /// </summary>
        public virtual CommonReturnCode SetActiveApplet(IAppletInfo appletInfo, string logFilePath = null)
        {
            return (CommonReturnCode.NotSupported);
        }

        /// <summary>
        /// Default result is UNSUPPORTED; the reader name and PIN are not looked at.
        /// </summary>
        public virtual SCardCacheClearResult ClearMinidriverCache(string readerName, string pinNumber, string logFilePath = null)
        {
            return (SCardCacheClearResult.UNSUPPORTED);
        }

        /// <summary>
        /// Returns the live list, not a copy, so entries a subclass adds are visible to
        /// GetAppletInfoByID.
        /// </summary>
        public virtual List<IAppletInfo> Applets
        {
            get
            {
                return (_applets);
            }
        }

        /// <summary>
        /// Returns the first applet whose ID matches, or null. List.Find gives null when nothing
        /// matches, and an exception during the search, such as reading ID from a null entry, is
        /// logged and also yields null, so callers cannot tell these cases apart.
        /// </summary>
        public virtual IAppletInfo GetAppletInfoByID(int appletID)
        {
            IAppletInfo applet = null;

            try
            {
                // The null-conditional operator leaves applet null when the list itself is null.
                applet = _applets?.Find(delegate (IAppletInfo a) { return a.ID == appletID; });
            }
            catch (Exception exception)
            {
                applet = null;
                string msg = "Exception occurred - "+exception.Message+".";
                // Failures are logged through NLog's current-class logger, as in every method
                // here. The null-conditional operator skips logging if no logger is returned.
                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (applet);
        }

        /// <summary>
        /// Gets a version string for a file through onCPPGetFileVersion. On any failure versionNo
        /// is reset to an empty string, and the method returns the CommonException's code, or
        /// InvalidOperation for any other exception, so nothing propagates to the caller.
        /// </summary>
        public virtual CommonReturnCode GetFileVersion(string filePath, out string versionNo, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            versionNo = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    // A blank path fails with Failed before the library is touched.
                    throw (new CommonException(SCardMWIntfRes.FILEPATHINVALID, CommonReturnCode.Failed));
                }

                // This check appears in nearly every method: a configured legacy path wins over
                // the argument. For example, once a legacy path is set, passing your own log path
                // here has no effect.
                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // The out value is trusted only when the call returns OK; on any other result the
                // catch clears it.
                returnCode = onCPPGetFileVersion(filePath, out versionNo, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETVERSIONFAILED, returnCode));
                }
            }
            catch (Exception exception)
            {
                versionNo = string.Empty;
                string msg = string.Empty;

                // The test compares exact types, so an exception derived from CommonException
                // takes the else branch and is treated like any other exception.
                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    msg = "Exception occurred - "+exception.Message+".";

                    // returnCode is still OK here unless an earlier step set something else, so
                    // unexpected exceptions normally become InvalidOperation while a non-OK code
                    // already in hand is kept.
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Same flow as the string overload, followed by parsing the version text as a decimal
        /// integer. For example, "12" gives 12, while dotted text such as "1.2" makes
        /// Convert.ToInt32 throw FormatException, which is caught and returned as InvalidOperation
        /// with versionNo set to -1.
        /// </summary>
        public virtual CommonReturnCode GetFileVersion(string filePath, out int versionNo, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            // -1 means no version, and it is what callers see on every failure path.
            versionNo = -1;

            try
            {
                string rawVersionString = string.Empty;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    throw (new CommonException(SCardMWIntfRes.FILEPATHINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetFileVersion(filePath, out rawVersionString, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETVERSIONFAILED, returnCode));
                }

                // Parsing is done inside the try so that format errors become return codes. A
                // value beyond the int range throws OverflowException and is handled the same way.
                versionNo = Convert.ToInt32(rawVersionString);
            }
            catch (Exception exception)
            {
                versionNo = -1;
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    msg = "Common Exception occurred - "+exception.Message;
                    returnCode = (exception as CommonException).returnCode;
                }
                else
                {
                    msg = "Exception occurred - "+exception.Message+".";

                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Reads the card ATR from the named reader and passes the string from the onCPP call
        /// through unchanged. The byte-array overload below decodes the same string.
        /// </summary>
        public virtual CommonReturnCode GetSCardATR(string readerName, out string ATR, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            ATR = string.Empty;

            try
            {
                string bufATR = string.Empty;

                // A blank reader name fails with Failed before the library call is made.
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.FILEPATHINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetSmartCardATR(readerName, out bufATR, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETVERSIONFAILED, returnCode));
                }

                // ATR is copied out only after a successful call, so a failure never leaves a
                // partial value.
                ATR = bufATR;
            }
            catch (Exception exception)
            {
                ATR = string.Empty;
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Fetches the ATR string through the same onCPP call and decodes it, two hexadecimal
        /// characters per byte. An empty string from the call is reported as InvalidData rather
        /// than returned as an empty array.
        /// </summary>
        public virtual CommonReturnCode GetSCardATR(string readerName, out byte [] ATR, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            ATR = null;

            try
            {
                byte[] newATR = null;
                string bufATR = string.Empty;

                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.FILEPATHINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetSmartCardATR(readerName, out bufATR, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETSMARTCARDATRFAILED, returnCode));
                }

                if (string.IsNullOrWhiteSpace(bufATR) == true)
                {
                    throw (new CommonException(SCardMWIntfRes.ATRSTRINGINVALID, CommonReturnCode.InvalidData));
                }

                // Each byte takes two characters, and integer division drops a trailing odd
                // character from the size. For example, "3B8F" has length 4, so the array holds 2
                // bytes.
                newATR = new byte[(bufATR.Length / 2)];

                int i = 0, j = 0;

                // Each pass reads the pair at i and writes byte j. For "3B8F", i=0 gives "3B" =
                // 0x3B at j=0, i=2 gives "8F" = 0x8F at j=1, and i=4 ends the loop. With an odd
                // length such as "3B8", the second Substring(2, 2) runs past the end and throws,
                // and a non-hex pair makes Convert.ToByte throw; either way the result is
                // InvalidOperation with ATR null.
                while (i < bufATR.Length)
                {
                    newATR[j] = Convert.ToByte(bufATR.Substring(i, 2), 16);
                    i += 2;
                    j++;
                }

                // Assigned only after the whole string is decoded, so callers never see a
                // half-filled array.
                ATR = newATR;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                ATR = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Lists readers through onCPPGetListOfSmartCardReaders; there are no arguments to check.
        /// On failure cardReaders is null, and on success it is whatever list that call produced.
        /// </summary>
        public virtual CommonReturnCode GetListOfSmartCardReaders(out List<string> cardReaders, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            cardReaders = null;

            try
            {
                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetListOfSmartCardReaders(out cardReaders, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETSMARTCARDATRFAILED, returnCode));
                }
            }
            catch (Exception exception)
            {
                cardReaders = null;
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Reads the card serial number through onCPPGetSmartCardSerialNumber. The serial is copied
        /// out only on an OK result; otherwise the initial empty string stays in place.
        /// </summary>
        public virtual CommonReturnCode GetSmartCardSerialNumber(string readerName, out string cardSerialNo, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            cardSerialNo = string.Empty;

            try
            {
                string sn = string.Empty;

                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.FILEPATHINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetSmartCardSerialNumber(readerName, out sn, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETSMARTCARDSERIALFAIL, returnCode));
                }

                cardSerialNo = sn;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                cardSerialNo = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Creates a key pair in the given container and returns the certificate signing request
        /// produced by onCPPCreateKeyPairAndCSR. The reader, container, PIN, certificate type and
        /// CDN must all be present before the call. keySize is passed without a range check, so its
        /// limits are whatever the onCPP call enforces.
        /// </summary>
        public virtual CommonReturnCode CreateKeyPairAndCSR(string readerName,
                                                            string keyContainerName,
                                                            string userPin,
                                                            CMSCertificateType certType,
                                                            uint keySize,
                                                            string CDN,
                                                            out string CSR,
                                                            string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            CSR = string.Empty;
            string csr = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                // UNKNOWN is rejected because the type is converted to its string value for the
                // call below.
                if (certType == CMSCertificateType.UNKNOWN)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTTYPEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(CDN))
                {
                    throw (new CommonException(SCardMWIntfRes.CERTTYPEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // The certificate type is passed as certType.ToStringValue(), not as the enum,
                // whereas the ImportCertificate overloads pass the enum itself.
                returnCode = onCPPCreateKeyPairAndCSR(readerName,
                                                        keyContainerName,
                                                        userPin, 
                                                        certType.ToStringValue(),
                                                        keySize,
                                                        CDN, 
                                                        out csr, 
                                                        logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPCREATEKEYPAIRANDCSRFAIL, returnCode));
                }

                // CSR stays empty unless the call succeeded, and the catch clears it again on any
                // failure.
                CSR = csr;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                CSR = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Removes every key container on the card after checking the reader and PIN.
        /// KeyContainerNotFound is accepted alongside OK, so an already empty card is not an error,
        /// but that code is still what the caller receives.
        /// </summary>
        public virtual CommonReturnCode DeleteAllKeyContainers(string readerName, string userPin, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPDeleteAllKeyContainers(readerName, userPin, logFilePath);

                // For example, OK returns OK, and KeyContainerNotFound is returned without an
                // error log. Any other code is raised, logged and returned.
                if ((CommonReturnCode.OK != returnCode) && 
                    (CommonReturnCode.KeyContainerNotFound != returnCode))
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPDELETEALLKEYCONTAINERSFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Writes certificate bytes into a key container under an explicit certificate name and
        /// type. The reader, PIN, container, type and data are checked first; certificateName is
        /// passed through unchecked, so it may be null or blank.
        /// </summary>
        public virtual CommonReturnCode ImportCertificate(string readerName, string certificateName, string keyContainerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (certType == CMSCertificateType.UNKNOWN)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTTYPEINVALID, CommonReturnCode.Failed));
                }

                // Only null is rejected; an empty array still reaches the onCPP call.
                if (certData == null)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTDATAINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPImportCertificate(readerName,
                                                    certificateName,
                                                    keyContainerName,
                                                    userPin,
                                                    certType,
                                                    certData,
                                                    logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPIMPORTCERTIFICATEFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }
            return (returnCode);
        }

        /// <summary>
        /// Same as the overload above, except that it passes null as the certificate name to
        /// onCPPImportCertificate.
        /// </summary>
        public virtual CommonReturnCode ImportCertificate(string readerName, string keyContainerName, string userPin, CMSCertificateType certType, byte[] certData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (certType == CMSCertificateType.UNKNOWN)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTTYPEINVALID, CommonReturnCode.Failed));
                }

                if (certData == null)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTDATAINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPImportCertificate(readerName, 
                                                    null, 
                                                    keyContainerName, 
                                                    userPin, 
                                                    certType, 
                                                    certData, 
                                                    logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPIMPORTCERTIFICATEFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Imports a certificate whose type the caller does not give; the type is taken from the
        /// key spec of the target container before the import. The container must therefore already
        /// hold a key, or the key spec lookup fails and no import is attempted.
        /// </summary>
        public virtual CommonReturnCode ImportCertificate(string readerName, string keyContainerName, string userPin, byte[] certData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (certData == null)
                {
                    throw (new CommonException(SCardMWIntfRes.CERTDATAINVALID, CommonReturnCode.Failed));
                }

                // Starts as UNKNOWN and is filled by one of the two lookups below. Both throw on
                // failure, so the import runs only with a type that was looked up.
                CMSCertificateType certType = CMSCertificateType.UNKNOWN;

                // With no delegate set, the key spec is read through CryptoAPI using a fixed CSP
                // name; a subclass can replace this by assigning
                // _onGetSmartCardKeyContainerKeySpec.
                if (null == _onGetSmartCardKeyContainerKeySpec)
                {
                    returnCode = GetKeyContainerKeySpec(readerName, 
                                                        keyContainerName, 
                                                        "Microsoft Base Smart Card Crypto Provider", 
                                                        out certType);

                    // GetKeyContainerKeySpec reports Failed for any CryptoAPI failure, so Failed
                    // is the code returned here in that case.
                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw (new CommonException("GetKeyContainerKeySpec failed", returnCode));
                    }
                }
                else
                {
                    // On failure the delegate's own code is passed back unchanged.
                    returnCode = _onGetSmartCardKeyContainerKeySpec(readerName, 
                                                                    keyContainerName, 
                                                                    out certType);

                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw (new CommonException("onGetSmartCardKeyContainerKeySpec failed", returnCode));
                    }   
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // The type found above is passed with a null certificate name, as in the typed
                // overload.
                returnCode = onCPPImportCertificate(readerName, 
                                                    null, 
                                                    keyContainerName, 
                                                    userPin, 
                                                    certType, 
                                                    certData, 
                                                    logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPIMPORTCERTIFICATEFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message+".";
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }
 
        /// <summary>
        /// Searches the card for a certificate matching the given DN through onCPPGetNHSCertDetails
        /// and returns its subject and raw bytes. Both out values are set only after an OK result;
        /// on failure they keep their initial empty string and null.
        /// </summary>
        public virtual CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out string outSubject, out byte[] certificateData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string subj = string.Empty;
            byte[] data = null;
            outSubject = string.Empty;
            certificateData = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(searchDN))
                {
                    throw (new CommonException(SCardMWIntfRes.SEARCHDNINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetNHSCertDetails(readerName, searchDN, out subj, out data, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETNHSCERTDETAILSFAIL, returnCode));
                }

                outSubject = subj;
                certificateData = data;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                // Only these locals are cleared here. The out parameters were never assigned from
                // them on this path, so they still hold their initial values.
                subj = string.Empty;
                data = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Calls the byte-array overload and wraps its result in a CertifcateContainer with an
        /// empty container name and a parsed X509Certificate2. That overload performs the argument
        /// checks.
        /// </summary>
        public virtual CommonReturnCode GetGARRADEXCertDetails(string readerName, string searchDN, out string outSubject, out CertifcateContainer certificateData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string subj = string.Empty;
            byte[] data = null;
            outSubject = string.Empty;
            certificateData = null;

            try
            {
                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // The inner call repeats the legacy log path override itself, so the override
                // above only affects the value passed along.
                returnCode = GetGARRADEXCertDetails(readerName, 
                                               searchDN, 
                                               out subj, 
                                               out data, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException("GetGARRADEXCertDetails (byte[]) failed", returnCode));
                }

                outSubject = subj;

                // X509Certificate2 parses the bytes here. Bytes it cannot read make it throw, and
                // the catch returns InvalidOperation with certificateData left null.
                certificateData = new CertifcateContainer()
                {
                    containerName = string.Empty,
                    rawCertificateData = data,
                    X509Certificate = new X509Certificate2(data)
                };
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                subj = string.Empty;
                data = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Deletes one key container after checking the reader, PIN and name. Unlike
        /// DeleteAllKeyContainers, any non-OK code from onCPPDeleteByKeyContainerName, including a
        /// missing container, is treated as an error.
        /// </summary>
        public virtual CommonReturnCode DeleteByKeyContainerName(string readerName, string pinCode, string containerName, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(pinCode))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(containerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPDeleteByKeyContainerName(readerName, 
                                                           pinCode, 
                                                           containerName, 
                                                           logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPDELETEBYKEYCONTNAMEFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Reads the certificate and its subject from a named key container, passing the caller's
        /// PIN to onCPPGetCertificateByKeyContainerName. This overload underlies the PIN-taking
        /// container overload and both GetAllCertificates overloads, which call it once per
        /// container.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out byte[] certificateData, out string subjectBuffer, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string subj = string.Empty;
            byte [] cert = null;
            subjectBuffer = string.Empty;
            certificateData = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(pinNumber))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPGetCertificateByKeyContainerName(readerName, 
                                                                   keyContainerName, 
                                                                   pinNumber, out cert, 
                                                                   out subj, 
                                                                   logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETNHSCERTDETAILSFAIL, returnCode));
                }

                subjectBuffer = subj;
                // Both out values are set together and only on success, so a caller sees either
                // both values or neither.
                certificateData = cert;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                subj = string.Empty;
                cert = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// PIN-less overload: it checks the reader and container, then calls the same onCPP method
        /// with a fixed literal PIN in place of a caller's PIN.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out byte[] certificateData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string subj = string.Empty;
            byte[] cert = null;
            certificateData = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // The subject is read into a local and discarded; only the certificate bytes leave
                // this overload.
                returnCode = onCPPGetCertificateByKeyContainerName(readerName,
                                                                   keyContainerName,
                                                                   "0000", out cert,
                                                                   out subj,
                                                                   logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPGETNHSCERTDETAILSFAIL, returnCode));
                }

                certificateData = cert;
            }
            catch (Exception exception)
            {
                cert = null;
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Wraps the PIN overload's bytes and subject in a CertifcateContainer named after the key
        /// container, parsing the bytes into an X509Certificate2. The inner call does the argument
        /// checks and logs its own failure, so one failure is logged twice: once there and once
        /// here.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string pinNumber, out CertifcateContainer certificateData, out string subjectBuffer, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            certificateData = null;
            subjectBuffer = string.Empty;
            CertifcateContainer cdata = null;

            try
            {
                byte[] bBuffer = null;
                string subBuffer = string.Empty;

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = GetCertificateByKeyContainerName(readerName,
                                                              keyContainerName,
                                                              pinNumber,
                                                              out bBuffer,
                                                              out subBuffer,
                                                              logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException("GetCertificateByKeyContainerName(byte []) failed", returnCode));
                }

                // A parse failure in X509Certificate2 is not a CommonException, so it becomes
                // InvalidOperation and the catch clears both out values.
                cdata = new CertifcateContainer()
                {
                    containerName = keyContainerName,
                    rawCertificateData = bBuffer,
                    X509Certificate = new X509Certificate2(bBuffer)
                };

                certificateData = cdata;
                subjectBuffer = subBuffer;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                certificateData = null;
                subjectBuffer = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// PIN-less counterpart of the container overload, built on the byte-array overload that
        /// uses the fixed PIN.
        /// </summary>
        public virtual CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out CertifcateContainer certificateData, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            certificateData = null;
            CertifcateContainer cdata = null;

            try
            {
                byte[] bBuffer = null;
                string subBuffer = string.Empty;

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = GetCertificateByKeyContainerName(readerName,
                                                              keyContainerName,
                                                              out bBuffer,
                                                              logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException("GetCertificateByKeyContainerName failed", returnCode));
                }

                cdata = new CertifcateContainer()
                {
                    containerName = keyContainerName,
                    rawCertificateData = bBuffer,
                    X509Certificate = new X509Certificate2(bBuffer)
                };

                certificateData = cdata;
            }
            catch (Exception exception)
            {
                certificateData = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }
                }

                // Unlike most methods, this catch logs a CommonException with the same wording as
                // any other exception.
                string msg = "Exception occurred - "+exception.Message+".";
                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Collects the certificate bytes from every key container on the card. It lists the
        /// containers first, then reads each non-blank name with the caller's PIN; a container that
        /// fails is logged as a warning and skipped instead of failing the whole call.
        /// </summary>
        public CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<byte[]> certificates, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            certificates = null;

            try
            {
                List<string> containers = null;
                List<byte[]> certs = null;

                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // KeyContainerNotFound from the listing is returned at once, with certificates
                // null and no error logged; any other failure is raised.
                returnCode = EnumerateKeyContainers(readerName, out containers, logFilePath);

                if (returnCode == CommonReturnCode.KeyContainerNotFound)
                {
                    return (returnCode);
                }
                else if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException("EnumerateKeyContainers failed", returnCode));
                }

                byte[] bBuffer = null;
                string subBuffer = string.Empty;

                // The loop relies on an OK listing bringing a non-null list; a null list would
                // throw here and end as InvalidOperation.
                foreach (string c in containers)
                {
                    bBuffer = null;
                    subBuffer = string.Empty;

                    if (string.IsNullOrWhiteSpace(c) == false)
                    {
                        // This method does not check pinNumber. With a blank PIN, each
                        // per-container read fails its own PIN check, so every container is
                        // skipped and the call ends with KeyContainerNotFound.
                        returnCode = GetCertificateByKeyContainerName(readerName,
                                                                      c,
                                                                      pinNumber,
                                                                      out bBuffer,
                                                                      out subBuffer,
                                                                      logFilePath);

                        if (returnCode != CommonReturnCode.OK)
                        {
                            string msg = "GetCertificaetByKeyContainer failed for Key Container '"+c+"'."+
                                  "Common Error Code: "+
                                  HSUtils.CommonReturnCodeUtils.GetCommonReturnCodeAsString(returnCode)+".";

                            NLog.LogManager.GetCurrentClassLogger()?.Warn(msg);
                            continue;
                        }

                        // The list is created on the first success, so null after the loop means
                        // no certificate was read at all.
                        if (certs == null)
                        {
                            certs = new List<byte[]>();
                        }

                        certs.Add(bBuffer);
                    }
                }

                // For example, with containers "A", "" and "B", the blank entry is skipped, A
                // fails and is logged, and B succeeds, so the result is OK with one certificate.
                // If both A and B failed, certs would stay null and the result would be
                // KeyContainerNotFound even though containers exist.
                if (certs == null)
                {
                    returnCode = CommonReturnCode.KeyContainerNotFound;
                }
                else
                {
                    // Set to OK explicitly because returnCode may still hold the failure code of a
                    // container skipped on the last pass.
                    returnCode = CommonReturnCode.OK;
                    certificates = certs;
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                certificates = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Same walk as the byte-array overload, but each certificate is also parsed into an
        /// X509Certificate2 and stored with its container name.
        /// </summary>
        public CommonReturnCode GetAllCertificates(string readerName, string pinNumber, out List<CertifcateContainer> certificates, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            certificates = null;

            try
            {
                List<string> containers = null;
                List<CertifcateContainer> certs = null;

                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = EnumerateKeyContainers(readerName, out containers, logFilePath);

                if (returnCode == CommonReturnCode.KeyContainerNotFound)
                {
                    return (returnCode);
                }
                else if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException("EnumerateKeyContainers failed", returnCode));
                }

                byte[] bBuffer = null;
                string subBuffer = string.Empty;
                CertifcateContainer certData = null;

                foreach (string c in containers)
                {
                    bBuffer = null;
                    subBuffer = string.Empty;
                    certData = null;

                    if (string.IsNullOrWhiteSpace(c) == false)
                    {
                        returnCode = GetCertificateByKeyContainerName(readerName,
                                                                      c,
                                                                      pinNumber,
                                                                      out bBuffer,
                                                                      out subBuffer,
                                                                      logFilePath);

                        if (returnCode != CommonReturnCode.OK)
                        {
                            string msg = "GetCertificaetByKeyContainer failed for Key Container '"+c+"'."+
                                  "Common Error Code: "+
                                  HSUtils.CommonReturnCodeUtils.GetCommonReturnCodeAsString(returnCode)+".";

                            NLog.LogManager.GetCurrentClassLogger()?.Warn(msg);
                            continue;
                        }

                        if (certs == null)
                        {
                            certs = new List<CertifcateContainer>();
                        }

                        // The parse happens outside the per-container failure handling, so one
                        // certificate that X509Certificate2 cannot read aborts the walk, and the
                        // whole call returns InvalidOperation with certificates null.
                        certData = new CertifcateContainer()
                        {
                            containerName = c,
                            rawCertificateData = bBuffer,
                            X509Certificate = new X509Certificate2(bBuffer)
                        };

                        certs.Add(certData);
                    }
                }

                if (certs == null)
                {
                    returnCode = CommonReturnCode.KeyContainerNotFound;
                }
                else
                {
                    returnCode = CommonReturnCode.OK;
                    certificates = certs;
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                certificates = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Lists the key container names on the card through onCPPEnumerateKeyContainers.
        /// KeyContainerNotFound is not treated as an error: it is logged at debug level and
        /// returned with a null list, which GetAllCertificates tests for.
        /// </summary>
        public virtual CommonReturnCode EnumerateKeyContainers(string readerName, out List<string> keyContainers, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            List<string> containers = null;
            keyContainers = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPEnumerateKeyContainers(readerName, out containers, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    if (returnCode == CommonReturnCode.KeyContainerNotFound)
                    {
                        // The list is set to null in this case so callers cannot mistake it for a
                        // usable result.
                        containers = null;
                        NLog.LogManager.GetCurrentClassLogger()?.Debug(SCardMWIntfRes.ONCPPENUMERATEKEYCONTAINERSEMPTY);
                    }
                    else
                    {
                        throw (new CommonException(SCardMWIntfRes.ONCPPENUMERATEKEYCONTAINERSFAIL, returnCode));
                    }
                }

                // On OK this is the list from the onCPP call; on KeyContainerNotFound it is null.
                keyContainers = containers;
            }
            catch (Exception exception)
            {
                // Both exception kinds are logged with the same generic message below.
                keyContainers = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }
                }

                string msg = "Exception occurred - "+exception.Message+".";
                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Presents a PIN up to five times through the inherited _ValidateSmartCardPinDelegate and
        /// treats acceptance as an error. An accepted PIN returns PinCannotBeUsed, a CardIsBlocked
        /// answer stops the loop and is returned, and otherwise the code from the last attempt is
        /// returned.
        /// </summary>
        public virtual CommonReturnCode LockSmartCard(string readerName, string pinNumber = null, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                int retries = 0;

                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                // Unlike ValidateSmartCardPin, this method goes through the delegate and does not
                // check the loaded-library state, so the only way it fails with CantComplete is a
                // missing delegate.
                if (_ValidateSmartCardPinDelegate == null)
                {
                    throw (new CommonException(SCardMWIntfRes.VALIDATESCARDPINDELEGATEINVALID, CommonReturnCode.CantComplete));
                }

                // When no PIN is supplied, a fixed literal is presented instead.
                if (pinNumber == null)
                {
                    pinNumber = "ÿÿÿÿÿÿÿÿ";
                }

                // Each pass presents the same PIN for the USER type. For example, LogonFailed,
                // LogonFailed, CardIsBlocked stops after three calls and returns CardIsBlocked;
                // five LogonFailed answers end the loop and return LogonFailed; OK on any pass
                // throws at once.
                for (int i = 0; i < 5; i++)
                {
                    // The retries value the delegate fills in is not used, null is passed as the
                    // last argument, and the legacy log path is not applied in this method.
                    returnCode = (CommonReturnCode)_ValidateSmartCardPinDelegate(readerName, CMSSCardDLLUserType.USER.ToStringValue(), pinNumber, out retries, null);

                    if (returnCode == CommonReturnCode.CardIsBlocked ||
                        returnCode == CommonReturnCode.LogonFailed)
                    {
                        // LogonFailed falls through to the next pass; only CardIsBlocked ends the
                        // loop early.
                        if (returnCode == CommonReturnCode.CardIsBlocked)
                        {
                            break;
                        }
                    }
                    else if (returnCode == CommonReturnCode.OK)
                    {               
                        // An accepted PIN is reported as PinCannotBeUsed, with the reader name
                        // formatted into the message.
                        throw (new CommonException(String.Format(SCardMWIntfRes.LOCKPINISVALID, readerName), 
                                                   CommonReturnCode.PinCannotBeUsed));
                    }
                }
             }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Presents a PIN for the given user type and reports the retry count from
        /// onCPPValidateSmartCardPin. The incoming retries value is ignored: it is reset to -1, and
        /// the finally block copies the local retry value back on every path, so a call that fails
        /// its argument checks returns -1.
        /// </summary>
        public virtual CommonReturnCode ValidateSmartCardPin(string readerName, 
                                                             CMSSCardDLLUserType userType, 
                                                             string pinNumber, 
                                                             ref int retries, 
                                                             string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            retries = -1;
            int retry = -1;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (userType == CMSSCardDLLUserType.UNKNOWN)
                {
                    throw (new CommonException(SCardMWIntfRes.USERTYPEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(pinNumber))
                {
                    throw (new CommonException(SCardMWIntfRes.USERPININVALID, CommonReturnCode.Failed));
                }

                // Requires the inherited module handle and the loaded flag. Before a successful
                // load this returns NotInitialized without calling into the library.
                if ((_hModule == IntPtr.Zero) || (!_libraryLoaded))
                {
                    throw (new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED, CommonReturnCode.NotInitialized));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                // userType is passed as its string value. retry is updated by reference and
                // reaches the caller only through the finally block.
                returnCode = onCPPValidateSmartCardPin(readerName, userType.ToStringValue(), pinNumber, ref retry, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPVALIDATESMARTCARDPINFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {

                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }
            finally 
            {
                // This also runs after the catch, so a failed onCPP call still hands back whatever
                // retry count it wrote.
                retries = retry; 
            }

            return (returnCode);
        }

        /// <summary>
        /// Changes the user PIN after checking the reader, both PINs and the loaded library. The
        /// PINs are checked only for blankness; the new PIN is not compared with the current one
        /// here.
        /// </summary>
        public virtual CommonReturnCode ChangeSmartCardUserPin(string readerName,
                                                               string currentPin,
                                                               string newPin,
                                                               string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(currentPin))
                {
                    throw (new CommonException(SCardMWIntfRes.CURRENTPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(newPin))
                {
                    throw (new CommonException(SCardMWIntfRes.NEWPININVALID, CommonReturnCode.Failed));
                }

                if ((_hModule == IntPtr.Zero) || (!_libraryLoaded))
                {
                    throw (new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED, CommonReturnCode.NotInitialized));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPChangeSmartCardUserPin(readerName, currentPin, newPin, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPCHANGESMARTCARDUSERPINFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Same flow as the user PIN change, but through onCPPChangeSmartCardAdminPin with its own
        /// failure message.
        /// </summary>
        public virtual CommonReturnCode ChangeSmartCardAdminPin(string readerName,
                                                                string currentPin, 
                                                                string newPin,
                                                                string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(currentPin))
                {
                    throw (new CommonException(SCardMWIntfRes.CURRENTPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(newPin))
                {
                    throw (new CommonException(SCardMWIntfRes.NEWPININVALID, CommonReturnCode.Failed));
                }

                if ((_hModule == IntPtr.Zero) || (!_libraryLoaded))
                {
                    throw (new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED, CommonReturnCode.NotInitialized));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPChangeSmartCardAdminPin(readerName, currentPin, newPin, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPCHANGESMARTCARDADMINPINFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Passes the admin PIN and the unblockPin value to onCPPUnblockSmartCardPin. Both must be
        /// non-blank and the library loaded before the call.
        /// </summary>
        public virtual CommonReturnCode UnblockSmartCardPin(string readerName, string adminPin, string unblockPin, string logFilePath = null)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(adminPin))
                {
                    throw (new CommonException(SCardMWIntfRes.ADMINPININVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(unblockPin))
                {
                    throw (new CommonException(SCardMWIntfRes.UNBLOCKPININVALID, CommonReturnCode.Failed));
                }


                if ((_hModule == IntPtr.Zero) || (!_libraryLoaded))
                {
                    throw (new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED, CommonReturnCode.NotInitialized));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPUnblockSmartCardPin(readerName, adminPin, unblockPin, logFilePath);

                if (returnCode != CommonReturnCode.OK)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPUNBLOCKSMARTCARDPINFAIL, returnCode));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return (returnCode);
        }

        /// <summary>
        /// Checks the card content and returns the result as a CardContentCMSValidity built from an
        /// int. Zero or positive values from onCPPCheckSmartCardContentValidity pass through
        /// unchanged, and each error is carried as a negated CommonReturnCode value.
        /// </summary>
        public virtual CardContentCMSValidity CheckSmartCardContentValidity(string readerName, out List<HSKEYCONTINFO> keyContInfoList, string logFilePath = null)
        {
            int returnCode = 0;
            keyContInfoList = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException(SCardMWIntfRes.READERNAMEINVALID, CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(_legacyLogFilePath) == false)
                {
                    logFilePath = _legacyLogFilePath;
                }

                returnCode = onCPPCheckSmartCardContentValidity(readerName, out keyContInfoList, logFilePath);

                // For example, a result of -5 becomes a CommonException with code 5 through
                // Math.Abs, and the catch multiplies that by -1. The value -5 is therefore
                // returned as the enum value, so the sign survives the round trip.
                if (returnCode < 0)
                {
                    throw (new CommonException(SCardMWIntfRes.ONCPPCHECKSMARTCARDCONTENTVALIDITYFAIL, 
                                               (CommonReturnCode)Math.Abs(returnCode)));
                }
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                keyContInfoList = null;

                if (exception.GetType() == typeof(CommonException))
                {
                    // Argument failures arrive here as Failed and leave as its negative, so a
                    // negative result marks an error.
                    returnCode = (int)((exception as CommonException).returnCode) * -1;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    // Any other exception becomes the negative of InvalidOperation; unlike the
                    // other methods, this does not check for an earlier code.
                    returnCode = -((int)CommonReturnCode.InvalidOperation);

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return ((CardContentCMSValidity)returnCode);
        }

        /// <summary>
        /// Default: returns UNSUPPORTED without touching the card.
        /// </summary>
        public virtual SmartCardRepairStatus RepairSmartCard(string readerName, string pinNumber, string logFilePath = null)
        {
            return (SmartCardRepairStatus.UNSUPPORTED);
        }

        /// <summary>
        /// Reads a container's key spec through HSCryptoAPI with the given CSP name and casts the
        /// number directly to CMSCertificateType. Any failure gives UNKNOWN, and the finally block
        /// assigns the out value on every path.
        /// </summary>
        protected CommonReturnCode GetKeyContainerKeySpec(string readerName, 
                                                          string keyContainerName, 
                                                          string CSP, 
                                                          out CMSCertificateType outCertType)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            int keySpec = -1;
            CMSCertificateType certType = CMSCertificateType.UNKNOWN;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw (new CommonException("Smart Card Reader name is invalid", CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(CSP))
                {
                    throw (new CommonException("Cryptographic Service Provider is invalid", CommonReturnCode.Failed));
                }

                if (string.IsNullOrWhiteSpace(keyContainerName))
                {
                    throw (new CommonException("Key Container Name is invalid", CommonReturnCode.Failed));
                }

                returnCode = HSCryptoAPI.CryptoAPI.GetKeyContainerKeySpec(readerName, 
                                                                          keyContainerName, 
                                                                          CSP, 
                                                                          out keySpec);

                if (returnCode != CommonReturnCode.OK)
                {
                    // The CryptoAPI code is replaced by Failed, so callers see only Failed, not
                    // the specific cause.
                    throw (new CommonException(SCardMWIntfRes.KEYSPECRETREVIALFAILED, CommonReturnCode.Failed));
                }

                // There is no range check: the key spec integer becomes the enum value with the
                // same number, so a number the enum does not name still passes as a
                // CMSCertificateType.
                certType = (CMSCertificateType)keySpec;
            }
            catch (Exception exception)
            {
                string msg = string.Empty;
                certType = CMSCertificateType.UNKNOWN;

                if (exception.GetType() == typeof(CommonException))
                {
                    returnCode = (exception as CommonException).returnCode;
                    msg = "Common Exception occurred - "+exception.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.InvalidOperation;
                    }

                    msg = "Exception occurred - "+exception.Message+".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
            }
            finally
            {
                // An out parameter must be assigned before the method returns; doing it in the
                // finally block covers the success, CommonException and other-exception paths
                // alike.
                outCertType = certType; 
            }

            return (returnCode);
        }
    }
}
