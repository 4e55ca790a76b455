using System;
using HSUtils;

namespace SmartCardCacheClearance
{
    /// <summary> Enum the result of a smart card cache clearance operation (ULTRA-76 - HSCRYPTO_SCARD|CSP|SmartCardInfoLIB). </summary>
    public enum SCardCacheClearResult
    {
        [StringValue("Cache clearance failed")]
        ERROR = -1,
        [StringValue("Cache clearance failed")]
        INVALID = 0,
        [StringValue("Smart card is ok, no cache clearance required")]
        CARD_OK = 1,
        [StringValue("Smart card cache has been cleared")]
        CARD_CLEARED = 2,
        [StringValue("No middleware installed")]
        NO_MIDDLEWARE = 3,
        [StringValue("Cache clearance is unsupported")]
        UNSUPPORTED = 14,
    }
}
