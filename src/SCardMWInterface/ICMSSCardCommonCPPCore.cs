using HSUtils;
using System;

namespace SCardMWInterface
{
    /// <summary> Loads the CMSDLL and maps its exports. </summary>
    public interface ICMSSCardCommonCPPCore
    {
        CommonReturnCode LoadLibrary();

        CommonReturnCode UnloadLibrary();

        String ActiveLibrary { get; }

        /// <summary>
        /// Maps the exports of the library loaded by LoadLibrary to their delegates.
        /// </summary>
        CommonReturnCode OnMapDLLMethods();

        CommonReturnCode OnUnMapDLLMethods();
    }
}
