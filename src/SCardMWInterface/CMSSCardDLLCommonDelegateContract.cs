/*
 * Declares one delegate type for each export of the CMS middleware library and one abstract onCPP
 * method for each operation, which a derived core implements with managed types.
 * Utilities.mapDLLFuncPtrToDelegate builds these delegates from export pointers, so each signature
 * must match its native function argument by argument, or the call corrupts its arguments. Native
 * results come back through out pointer-and-length or pointer-and-count pairs, which the onCPP
 * methods replace with strings, lists and byte arrays. There are twenty delegates, sixteen for
 * operations and four for release, and twenty DLLEXPORT_ names in SCardMWIntfRes.
 */
using HSUtils;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SCardMWInterface
{
    /// <summary>
    /// The contract between the CMSDLL core and its exports: the delegate type of each export, and the methods
    /// that the core implements over them. Each export returns a CommonReturnCode as an int.
    /// </summary>
    public abstract class CMSSCardDLLCommonDelegateContract
    {
        /// <summary>
        /// Cdecl must match how the library was built. Ansi marshals every string argument as a
        /// char* in the system ANSI code page, so characters outside that page can't reach the
        /// library as written. The version comes back as a pointer to native text together with its
        /// length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetFileVersionFuncPtr(string filePath, out IntPtr versionNo, out uint versionNoLen, string logFilePath);

        /// <summary>
        /// The answer-to-reset comes back as a pointer and a length, which onCPPGetSmartCardATR
        /// returns as a single String.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetSCardATRFuncPtr(string readerName, out IntPtr ATR, out uint ATRLen, string logFilePath);

        /// <summary>
        /// An out pointer and a count, which onCPPGetListOfSmartCardReaders returns as a list of
        /// names. With a count of 0, UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray returns
        /// InvalidArgs rather than an empty list.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetListOfSmartCardReadersFuncPtr(out IntPtr cardReaders, out uint cardReadersNum, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetSmartCardSerialNumberFuncPtr(string readerName, out IntPtr cardSerialNo, out uint cardSerialNoLen, string logFilePath);

        /// <summary>
        /// certType is text here, whereas ImportCertificate passes a CMSCertificateType. That enum
        /// marshals as its underlying int, such as 2 for AT_SIGNATURE.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int CreateKeyPairAndCSRFuncPtr(string readerName, string keyContainerName, string userPin, string certType,
                                                       uint keySize, string CDN, out IntPtr CSR, out uint CSRLen, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int DeleteAllKeyContainersFuncPtr(string readerName, string userPin, string logFilePath);

        /// <summary>
        /// certData is an unmanaged pointer, so the byte[] given to onCPPImportCertificate has to
        /// reach the export as unmanaged memory, with its length in certDataLen. That memory can
        /// come, for example, from UnmanagedMemoryUtils.AllocateMemory and is released with
        /// FreeMemory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int ImportCertificateFuncPtr(string readerName, string certificateName, string keyContainerName, string userPin,
                                                     CMSCertificateType certType, IntPtr certData, uint certDataLen, string logFilePath);

        /// <summary>
        /// searchDN is sent together with its length in searchDNLen, which onCPPGetNHSCertDetails
        /// has to supply because it takes only the string. Two pairs come back: the subject text
        /// and the certificate bytes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetNHSCertDetailsFuncPtr(string readerName, string searchDN, uint searchDNLen, out IntPtr outSubject, out uint outSubjectLen,
                                                     out IntPtr certificateData, out uint certificateDataLen, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int DeleteByKeyContainerNameFuncPtr(string readerName, string pinCode, string keyContainerName, string logFilePath);

        /// <summary>
        /// The certificate pair comes before the subject pair here, the reverse of
        /// GetNHSCertDetails, so the out arguments must be passed in this order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int GetCertificateByKeyContainerNameFuncPtr(string readerName, string keyContainerName, string pinNumber, out IntPtr certificateData,
                                                                    out uint certificateDataLen, out IntPtr subject, out uint subjectLen, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int EnumerateKeyContainersFuncPtr(string readerName, out IntPtr keyContainers, out uint keyContainersNum, string logFilePath);

        /// <summary>
        /// retries is out here but ref in onCPPValidateSmartCardPin, so a caller of that method has
        /// to give it a value first.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int ValidateSmartCardPinFuncPtr(string readerName, string userType, string pinNumber, out int retries, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int ChangeSmartCardUserPinFuncPtr(string readerName, string currentPin, string newPin, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int ChangeSmartCardAdminPinFuncPtr(string readerName, string currentPin, string newPin, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int UnblockSmartCardPinFuncPtr(string readerName, string adminPin, string unblockPin, string logFilePath);

        /// <summary>
        /// keyContInfoList points to keyContInfoListLen entries laid out as MarshalHSKEYCONTINFO.
        /// In each entry, containerName is itself a pointer that still has to be read as a string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int CheckSmartCardContentValidityFuncPtr(string readerName, out IntPtr keyContInfoList, out uint keyContInfoListLen, string logFilePath);

        /// <summary>
        /// The four release exports return nothing and take the pointer by ref, so the native side
        /// can also overwrite the caller's variable. They match the four kinds of out buffer above:
        /// text, string array, byte array and HSKEYCONTINFO array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeStringDataFuncPtr(ref IntPtr stringData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeAllocatedStringArrayFuncPtr(ref IntPtr stringArray);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeBYTEArrayFuncPtr(ref IntPtr byteArray);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeHSKEYCONTINFOArrayFuncPtr(ref IntPtr keyContInfoArray);

        protected abstract CommonReturnCode onCPPGetFileVersion(String filePath, out String versionNo, String logFilePath);

        protected abstract CommonReturnCode onCPPGetSmartCardATR(String readerName, out String ATR, String logFilePath);

        protected abstract CommonReturnCode onCPPGetListOfSmartCardReaders(out List<String> cardReaders, String logFilePath);

        protected abstract CommonReturnCode onCPPGetSmartCardSerialNumber(String readerName, out String cardSerialNo, String logFilePath);

        protected abstract CommonReturnCode onCPPCreateKeyPairAndCSR(String readerName, String keyContainerName, String userPin, String certType,
                                                                     uint keySize, String CDN, out String CSR, String logFilePath);

        protected abstract CommonReturnCode onCPPDeleteAllKeyContainers(String readerName, String userPin, String logFilePath);

        protected abstract CommonReturnCode onCPPImportCertificate(String readerName, String certificateName, String keyContainerName, String userPin,
                                                                   CMSCertificateType certType, byte[] certData, String logFilePath);

        protected abstract CommonReturnCode onCPPGetNHSCertDetails(String readerName, String searchDN, out String outSubject, out byte[] certificateData, String logFilePath);

        protected abstract CommonReturnCode onCPPDeleteByKeyContainerName(String readerName, String pinCode, String keyContainerName, String logFilePath);

        protected abstract CommonReturnCode onCPPGetCertificateByKeyContainerName(String readerName, String keyContainerName, String pinNumber,
                                                                                  out byte[] certificateData, out String subjectBuffer, String logFilePath);

        protected abstract CommonReturnCode onCPPEnumerateKeyContainers(String readerName, out List<String> keyContainers, String logFilePath);

        protected abstract CommonReturnCode onCPPValidateSmartCardPin(String readerName, String userType, String pinNumber, ref int retries, String logFilePath);

        protected abstract CommonReturnCode onCPPChangeSmartCardUserPin(String readerName, String currentPin, String newPin, String logFilePath);

        protected abstract CommonReturnCode onCPPChangeSmartCardAdminPin(String readerName, String currentPin, String newPin, String logFilePath);

        protected abstract CommonReturnCode onCPPUnblockSmartCardPin(String readerName, String adminPin, String unblockPin, String logFilePath);

        /// <summary>
        /// Returns an int rather than a CommonReturnCode so that it can carry
        /// CardContentCMSValidity values. These include 60 to 62 and UNSUPPORTED, -(int)ENOTSUP =
        /// -6, and none of them is a CommonReturnCode member.
        /// </summary>
        protected abstract int onCPPCheckSmartCardContentValidity(String readerName, out List<HSKEYCONTINFO> keyContInfoList, String logFilePath);
    }
}
