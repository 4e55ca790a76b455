using HSUtils;
using System.Collections.Generic;

namespace HSSmartCardProcessor
{
    /// <summary> Flags that the host sets on a smart card processor. </summary>
    public enum SCardProcessorFlags : uint
    {
        NONE = 0x0000,
    }

    /// <summary> The host plug-in that owns a smart card processor. </summary>
    public interface ISCardProcessorPlugin
    {
    }

    /// <summary> A smart card processor as the host drives it: initialize, use, uninitialize. </summary>
    public interface ISCardProcessor
    {
        bool ReadOnly { get; }

        ISCardProcessorPlugin Parent { get; set; }

        SCardProcessorFlags ProcessorFlags { get; set; }

        CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments);

        bool IsInitialized { get; }

        CommonReturnCode UninitializeProcessor();
    }
}
