namespace SCardMWInterface
{
    /// <summary> The CMS middleware processor of a standard single applet smart card: loads the CMSSCardDLL middleware library. </summary>
    public class CMSSCardDLLMW : CMSSCardDLL
    {
        public CMSSCardDLLMW() : base()
        {
            // These are the library names without extension, one for each process bitness.
            _DLLName64Bit = "CMSSCardDLL64";
            _DLLName32Bit = "CMSSCardDLL32";
        }

        public override string GetCardTypeString
        {
            get
            {
                return ("CMS Middleware Smart Card");
            }
        }

        public override uint GetCardType
        {
            get
            {
                // This is the same value as SupportMask, given as a uint.
                return ((uint)SCardDLLSupportsMask.STANDARD_SMARTCARD);
            }
        }

        public override SCardDLLSupportsMask SupportMask
        {
            get
            {
                return (SCardDLLSupportsMask.STANDARD_SMARTCARD);
            }
        }
    }
}
