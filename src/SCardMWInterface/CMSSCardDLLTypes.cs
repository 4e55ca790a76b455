using HSUtils;
using System;
using System.Runtime.InteropServices;

namespace SCardMWInterface
{
    /// <summary> The type of a certificate's key, numbered as the Windows key specs. The StringValue is handed to the middleware. </summary>
    public enum CMSCertificateType
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0,
        [StringValue("AT_KEYEXCHANGE")]
        AT_KEYEXCHANGE = 1,
        [StringValue("AT_SIGNATURE")]
        AT_SIGNATURE = 2,
    }

    /// <summary> The user whose PIN is checked. The StringValue is handed to the middleware. </summary>
    public enum CMSSCardDLLUserType
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0,
        [StringValue("USER")]
        USER = 1,
        [StringValue("ADMIN")]
        ADMIN = 2,
    }

    public enum CMSSCardDLLP11Mode
    {
        UNSUPPORTED = 0,
    }

    /// <summary> The validity of a smart card's content. A negative value is the failure code of the check; the findings
    /// about the card's content are past 57, so CardContentValidityUtil.ErrorToCommonReturnCode maps them to EMAYBEINVALIDSC. </summary>
    public enum CardContentCMSValidity
    {
        VALID = 0,
        /// <summary>
        /// This is the negated ENOTSUP code, so a negative value always maps back to a
        /// CommonReturnCode by its sign. GenericMWSCard returns this value for every card.
        /// </summary>
        UNSUPPORTED = -(int)CommonReturnCode.ENOTSUP,
        NO_KEY_CONTAINERS = 60,
        CERTIFICATE_MISSING = 61,
        KEY_MISSING = 62,
    }

    /// <summary> The content of a key container as the smart card content validity check reports it. </summary>
    public struct HSKEYCONTINFO
    {
        public string containerName;
        /// <summary>
        /// The fields appear in the same order as in MarshalHSKEYCONTINFO; only containerName
        /// differs in type.
        /// </summary>
        public KeyContainerInfoFlags containerFlags;
        public int appletID;
    }

    /// <summary> HSKEYCONTINFO as the middleware lays it out. </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MarshalHSKEYCONTINFO
    {
        /// <summary>
        /// The native struct holds a pointer to the name rather than a string. With the Sequential
        /// layout the field order must match the native struct, so do not reorder these fields.
        /// </summary>
        public IntPtr containerName;
        public KeyContainerInfoFlags containerFlags;
        public int appletID;
    }
}
