/*
 * Initializes the CMS middleware processor, passing the first command-line argument as the legacy
 * log path if there is one. For each reader it prints the ATR, serial number, the certificate
 * subject in each key container and the card content validity. It then lists the same reader's
 * certificates and their expiry through a GenericMWSCard built on a one-applet card description.
 * Each GenericMWSCard is uninitialized before the next reader, and the main processor is
 * uninitialized last.
 */
using HSUtils;
using SCardMWInterface;
using SmartCardInfo;
using System;
using System.Collections.Generic;

namespace CardDump
{
    /// <summary> Does the host's part: creates the CMS middleware processor, shows what each card holds, then reads the
    /// same card's certificates through GenericMWSCard. It changes nothing on the card. </summary>
    /// <remarks> Usage: CardDump [legacy log file path] </remarks>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> initializeArguments = new Dictionary<string, string>();

            if (args.Length > 0)
            {
                // Only args[0] is read. Without arguments the dictionary stays empty, not null.
                initializeArguments["LegacyLogFilePath"] = args[0];
            }

            ISCardMiddlewareProcessor processor = new CMSSCardDLLMW();
            CommonReturnCode returnCode = processor.InitializeProcessor(initializeArguments);

            if (returnCode != CommonReturnCode.OK)
            {
                Console.WriteLine("InitializeProcessor failed: " + CommonReturnCodeUtils.GetCommonReturnCodeAsString(returnCode));
                // The program stops before touching any reader, so exit code 1 means only that
                // initialization failed.
                return (1);
            }

            Console.WriteLine("Middleware: " + processor.GetCardTypeString);
            processor.GetListOfSmartCardReaders(out List<string> readers);

            // A null reader list counts as empty, so the program goes straight to uninitializing
            // and returns 0.
            foreach (string reader in readers ?? new List<string>())
            {
                Console.WriteLine();
                Console.WriteLine("Reader: " + reader);
                processor.GetSCardATR(reader, out string atr);
                Console.WriteLine("ATR: " + atr);
                processor.GetSmartCardSerialNumber(reader, out string serial);
                Console.WriteLine("Serial number: " + serial);

                if (processor.EnumerateKeyContainers(reader, out List<string> containers) == CommonReturnCode.OK)
                {
                    foreach (string container in containers)
                    {
                        // certificate is read only when the call returns OK. Any other code prints
                        // "no certificate".
                        returnCode = processor.GetCertificateByKeyContainerName(reader, container, out CertifcateContainer certificate);
                        Console.WriteLine("Key container " + container + ": " +
                                          (returnCode == CommonReturnCode.OK ? certificate.X509Certificate.Subject : "no certificate"));
                    }
                }

                CardContentCMSValidity validity = processor.CheckSmartCardContentValidity(reader, out List<HSKEYCONTINFO> keyContInfoList);
                Console.WriteLine("Content validity: " + validity + " (" + CardContentValidityUtil.ErrorToCommonReturnCode(validity) + ")");
                // A null result list is swapped for an empty one before it is dumped.
                CardContentValidityUtil.DumpHSKEYCONTINFOList(keyContInfoList ?? new List<HSKEYCONTINFO>());

                SCardInfo cardInfo = new SCardInfo();
                // The description holds exactly one applet, with ID 0, before GenericMWSCard
                // receives it.
                cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Add(new AppletInfo { ID = 0 });
                ISCardMiddlewareProcessor genericCard = new GenericMWSCard(cardInfo);
                // The generic card is initialized with null, unlike the main processor's
                // dictionary.
                genericCard.InitializeProcessor(null);
                genericCard.GetActiveApplet(out IAppletInfo applet);
                Console.WriteLine("Through GenericMWSCard, active applet " + applet.ID + ":");

                if (genericCard.GetAllCertificates(reader, null, out List<CertifcateContainer> certificates) == CommonReturnCode.OK)
                {
                    foreach (CertifcateContainer certificate in certificates)
                    {
                        Console.WriteLine("  " + certificate.containerName + ": " + certificate.X509Certificate.Subject +
                                          ", valid until " + certificate.X509Certificate.NotAfter.ToString("yyyy-MM-dd"));
                    }
                }

                // The generic card is uninitialized inside the loop, so each reader gets its own
                // instance.
                genericCard.UninitializeProcessor();
            }

            processor.UninitializeProcessor();
            // Failures inside the reader loop only change what is printed, so the exit code is
            // still 0.
            return (0);
        }
    }
}
