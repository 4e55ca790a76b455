/*
 * Holds the fixed strings of the middleware interface: the names under which the library's exports
 * are looked up, and the message texts, some of which are string.Format templates. Every member is
 * a public const, so its value is compiled into each assembly that reads it, and changing a value
 * means rebuilding those assemblies.
 */
namespace SCardMWInterface
{
    /// <summary> The messages of the SCardMWInterface and the export names of the CMS middleware library. </summary>
    public static class SCardMWIntfRes
    {
        /// <summary>
        /// Each name is looked up exactly as written. When NativeLibrary.TryGetExport finds no such
        /// symbol, Utilities.mapDLLFuncPtrToDelegate sets the delegate to null and returns
        /// ErrorMappingAPI. A name changed here but not in the library breaks that mapping.
        /// </summary>
        public const string DLLEXPORT_GETFILEVERSION = "GetFileVersion";
        public const string DLLEXPORT_GETSCARDATR = "GetSCardATR";
        public const string DLLEXPORT_GETLISTOFSMARTCARDREADERS = "GetListOfSmartCardReaders";
        public const string DLLEXPORT_GETSMARTCARDSERIALNUMBER = "GetSmartCardSerialNumber";
        public const string DLLEXPORT_CREATEKEYPAIRANDCSR = "CreateKeyPairAndCSR";
        public const string DLLEXPORT_DELETEALLKEYCONTAINERS = "DeleteAllKeyContainers";
        public const string DLLEXPORT_IMPORTCERTIFICATE = "ImportCertificate";
        public const string DLLEXPORT_GETNHSCERTDETAILS = "GetNHSCertDetails";
        public const string DLLEXPORT_DELETEBYKEYCONTAINERNAME = "DeleteByKeyContainerName";
        public const string DLLEXPORT_GETCERTIFICATEBYKEYCONTAINERNAME = "GetCertificateByKeyContainerName";
        public const string DLLEXPORT_ENUMERATEKEYCONTAINERS = "EnumerateKeyContainers";
        public const string DLLEXPORT_VALIDATESMARTCARDPIN = "ValidateSmartCardPin";
        public const string DLLEXPORT_CHANGESMARTCARDUSERPIN = "ChangeSmartCardUserPin";
        public const string DLLEXPORT_CHANGESMARTCARDADMINPIN = "ChangeSmartCardAdminPin";
        public const string DLLEXPORT_UNBLOCKSMARTCARDPIN = "UnblockSmartCardPin";
        public const string DLLEXPORT_CHECKSMARTCARDCONTENTVALIDITY = "CheckSmartCardContentValidity";
        /// <summary>
        /// The release exports, in the same order as FreeStringDataFuncPtr through
        /// FreeHSKEYCONTINFOArrayFuncPtr.
        /// </summary>
        public const string DLLEXPORT_FREESTRINGDATA = "FreeStringData";
        public const string DLLEXPORT_FREEALLOCATEDSTRINGARRAY = "FreeAllocatedStringArray";
        public const string DLLEXPORT_FREEBYTEARRAY = "FreeBYTEArray";
        public const string DLLEXPORT_FREEHSKEYCONTINFOARRAY = "FreeHSKEYCONTINFOArray";

        /// <summary>
        /// In these texts, {0} is filled by string.Format with a library name. A call that gives no
        /// argument for {0} throws FormatException.
        /// </summary>
        public const string CMS64BITDLLPATHINVALID = "The 64 bit CMS middleware library name is invalid";
        public const string CMS32BITDLLPATHINVALID = "The 32 bit CMS middleware library name is invalid";
        public const string LOADCMSDLLFAIL = "Failed to load the CMS middleware library '{0}'";
        public const string FAILTOMAPCMSDLL = "Failed to map the exports of the CMS middleware library '{0}'";
        public const string DLLALREADYLOADED = "The CMS middleware library '{0}' is already loaded";
        public const string UNLOADCMSDLLFAIL = "Failed to unload the CMS middleware library '{0}'";
        public const string DLLALREADYUNLOADED = "The CMS middleware library is not loaded";
        public const string CMSDLLNOTINITIALIZED = "The CMS middleware library is not initialized";
        public const string ONUNMAPDLLMETHODSFAIL = "Failed to unmap the CMS middleware library exports";
        /// <summary>
        /// Here {0} takes an export name, such as one of the DLLEXPORT_ values. DLLMETHODFAILEDEX
        /// also needs a second argument for {1}, or string.Format throws FormatException.
        /// </summary>
        public const string FAILEDTOMAPDELEGATE = "Failed to map the export '{0}' to its delegate";
        public const string DELEGATETOCPPFUNCINVALID = "The delegate of the export '{0}' is not mapped";
        public const string DLLMETHODFAILED = "The export '{0}' failed";
        public const string DLLMETHODFAILEDEX = "The export '{0}' failed - {1}";

        /// <summary>
        /// These argument messages have no placeholder and need no string.Format.
        /// </summary>
        public const string FILEPATHINVALID = "The file path is invalid";
        public const string READERNAMEINVALID = "The smart card reader name is invalid";
        public const string KEYCONTAINERNAMEINVALID = "The key container name is invalid";
        public const string USERPININVALID = "The user PIN is invalid";
        public const string ADMINPININVALID = "The admin PIN is invalid";
        public const string CURRENTPININVALID = "The current PIN is invalid";
        public const string NEWPININVALID = "The new PIN is invalid";
        public const string UNBLOCKPININVALID = "The unblock PIN is invalid";
        public const string USERTYPEINVALID = "The user type is invalid";
        public const string CERTTYPEINVALID = "The certificate type is invalid";
        public const string CERTDATAINVALID = "The certificate data is invalid";
        public const string SEARCHDNINVALID = "The search distinguished name is invalid";
        public const string ATRSTRINGINVALID = "The ATR string is invalid";

        /// <summary>
        /// These are texts for failures at the unmanaged boundary: an allocation failure, a zero
        /// pointer, a size of 0 or below, and a failed conversion. A size of 0 or below is the same
        /// case for which IntPtrOfCPtrPtrToStringArray returns InvalidArgs. The conversions cover
        /// strings, byte arrays, string arrays and HSKEYCONTINFO arrays.
        /// </summary>
        public const string ALLOCATEMEMORYFAIL = "Failed to allocate unmanaged memory";
        public const string INTPTRINVALID = "The unmanaged pointer is invalid";
        public const string SIZEISLESSTHANEQUALTOZERO = "The size is less than or equal to zero";
        public const string PTRTOSTRMARSHFAIL = "Failed to marshal the unmanaged string";
        public const string MARSHCOPYBYTEARRAYFAIL = "Failed to copy the unmanaged byte array";
        public const string INTPTRCPPARRAYTOSTRCONVERTFAIL = "Failed to convert the unmanaged string array";
        public const string INTPTRCPPARRAYTOHSKEYCONTINFOCONVERTFAIL = "Failed to convert the unmanaged HSKEYCONTINFO array";

        /// <summary>
        /// These texts carry the names of the onCPP methods in CMSSCardDLLCommonDelegateContract.
        /// Enumeration has a second text for the case where the card holds no key containers, which
        /// is separate from a failed call.
        /// </summary>
        public const string ONCPPGETVERSIONFAILED = "onCPPGetFileVersion failed";
        public const string ONCPPGETSMARTCARDATRFAILED = "onCPPGetSmartCardATR failed";
        public const string ONCPPGETSMARTCARDSERIALFAIL = "onCPPGetSmartCardSerialNumber failed";
        public const string ONCPPCREATEKEYPAIRANDCSRFAIL = "onCPPCreateKeyPairAndCSR failed";
        public const string ONCPPDELETEALLKEYCONTAINERSFAIL = "onCPPDeleteAllKeyContainers failed";
        public const string ONCPPIMPORTCERTIFICATEFAIL = "onCPPImportCertificate failed";
        public const string ONCPPGETNHSCERTDETAILSFAIL = "onCPPGetNHSCertDetails failed";
        public const string ONCPPDELETEBYKEYCONTNAMEFAIL = "onCPPDeleteByKeyContainerName failed";
        public const string ONCPPENUMERATEKEYCONTAINERSFAIL = "onCPPEnumerateKeyContainers failed";
        public const string ONCPPENUMERATEKEYCONTAINERSEMPTY = "onCPPEnumerateKeyContainers found no key containers";
        public const string ONCPPVALIDATESMARTCARDPINFAIL = "onCPPValidateSmartCardPin failed";
        public const string ONCPPCHANGESMARTCARDUSERPINFAIL = "onCPPChangeSmartCardUserPin failed";
        public const string ONCPPCHANGESMARTCARDADMINPINFAIL = "onCPPChangeSmartCardAdminPin failed";
        public const string ONCPPUNBLOCKSMARTCARDPINFAIL = "onCPPUnblockSmartCardPin failed";
        public const string ONCPPCHECKSMARTCARDCONTENTVALIDITYFAIL = "onCPPCheckSmartCardContentValidity failed";

        public const string VALIDATESCARDPINDELEGATEINVALID = "The ValidateSmartCardPin export is not mapped";
        /// <summary>
        /// {0} takes the reader name. This is the message for a PIN that was given for locking and
        /// proved valid.
        /// </summary>
        public const string LOCKPINISVALID = "The PIN given to lock the smart card in reader '{0}' is valid, so it can't be used to lock it";
        public const string KEYSPECRETREVIALFAILED = "Failed to retrieve the key spec of the key container";
    }
}
