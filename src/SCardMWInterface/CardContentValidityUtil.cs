/*
 * Converts card-content validity results into common return codes, and prints key container
 * details to the console.
 */
namespace SCardMWInterface
{
    using HSUtils;
    using System;
    using System.Collections.Generic;
    using HSCryptoAPI;

    public class CardContentValidityUtil
    {
        /// <summary>
        /// Uses the absolute value of the validity code as the return code, so -5 and 5 both give
        /// return code 5. Any magnitude above 57 collapses to EMAYBEINVALIDSC.
        /// </summary>
        public static CommonReturnCode ErrorToCommonReturnCode(CardContentCMSValidity cValRes)
        {
            CommonReturnCode retVal = CommonReturnCode.OK;

            retVal = (CommonReturnCode)Math.Abs((int)cValRes);
            if((int)retVal > 57)
            {
                retVal = CommonReturnCode.EMAYBEINVALIDSC;
            }            

            return retVal;
        }

        /// <summary>
        /// Prints each entry in list order. An empty list prints nothing.
        /// </summary>
        public static void DumpHSKEYCONTINFOList(List<HSKEYCONTINFO> keyContainerInfos)
        {
            foreach(var kInfo in keyContainerInfos)
            {
                DumpHSKEYCONTINFO(kInfo);
            }
        }

        public static void DumpHSKEYCONTINFO(HSKEYCONTINFO kInfo)
        {
            Console.WriteLine(string.Format("Applet ID: {0}", kInfo.appletID));
            Console.WriteLine("Key Container Name: " + kInfo.containerName);
            Console.WriteLine("Key Container Flags: " + Utilities.enumerationToString<KeyContainerInfoFlags>(kInfo.containerFlags));            
        }
    }
}
