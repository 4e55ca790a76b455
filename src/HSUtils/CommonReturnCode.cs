namespace HSUtils
{
    /// <summary> The result codes shared by the processors and the middleware. The middleware returns these numbers as ints. </summary>
    /// <remarks> Where the two halves of the code use two names for one situation, the names share one value.
    /// Every code is at most 57 but EMAYBEINVALIDSC, which stands for the card content findings past 57. </remarks>
    public enum CommonReturnCode
    {
        OK = 0,
        Success = OK,
        Failed = 1,
        InvalidOperation = 2,
        InvalidData = 3,
        InvalidArgs = 4,
        InvalidSize = 5,
        NotSupported = 6,
        ENOTSUP = NotSupported,
        EFAULT = 7,
        KeyContainerNotFound = 8,
        NoCertificateFound = KeyContainerNotFound,
        LoadLibFailed = 9,
        LibLoaded = 10,
        LibUnloaded = 11,
        LibNotInitialized = 12,
        NotInitialized = LibNotInitialized,
        ErrorMappingAPI = 13,
        UnSpecified = 14,
        UnHandledException = 15,
        CantComplete = 16,
        CardIsBlocked = 17,
        LogonFailed = 18,
        PinCannotBeUsed = 19,
        EMAYBEINVALIDSC = 58,
    }

    public static class CommonReturnCodeUtils
    {
        public static string GetCommonReturnCodeAsString(CommonReturnCode returnCode)
        {
            return (string.Format("{0} ({1})", returnCode, (int)returnCode));
        }
    }
}
