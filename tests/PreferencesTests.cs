/*
 * The window's jobs that run without WPF: reading the ticket into the preferences, writing a
 * choice back, and the ink status, through the stand-in host and its sample printer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorvefen.Printing.LLCFEPrinterExtension.Helpers;
using Dorvefen.Printing.LLCFEPrinterExtension.Types;
using Xunit;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Tests
{
    public class PreferencesTests
    {
        /// <summary>
        /// EnableEvents raises OnDriverEvent before it returns, so by the time request is returned,
        /// the handler has already stored the sample printer's request.
        /// </summary>
        private static PrinterExtensionEventArgs SampleRequest()
        {
            PrinterExtensionEventArgs request = null;
            PrinterExtensionManager manager = new PrinterExtensionManager();
            manager.OnDriverEvent += (sender, e) => request = e;
            manager.EnableEvents();
            return request;
        }

        [Fact]
        public void TicketFeaturesComeBackInRequestedOrderWithoutMissingOnes()
        {
            IPrintSchemaTicket ticket = SampleRequest().Ticket;
            // NoSuchFeature is absent from the ticket under both namespaces that PrintSchemaHelper
            // tries, so it is dropped, and five of the six names are expected back.
            string[] names = { "PageResolution", "PageOrientation", "NoSuchFeature", "PageMediaSize", "DocumentPrintQuality", "JobJCLQuick" };

            List<PrintSchemaFeatureHelper> features = new PrintSchemaHelper(ticket, names).Features;

            Assert.Equal(new[] { "PageResolution", "PageOrientation", "PageMediaSize", "DocumentPrintQuality", "JobJCLQuick" },
                features.Select(feature => feature._printTicketFeature.Name));
            // Assert.Same passes because SelectedOption returns the matching entry from Options
            // itself, not a new option object, so index 6 must be the option the sample ticket
            // selects among the twelve that its capabilities offer.
            Assert.Equal(12, features[0].Options.Count);
            Assert.Same(features[0].Options[6], features[0].SelectedOption);
            Assert.True(features[0].Options[6].Selected);
            Assert.False(features[0].Options[5].Selected);
            // Index 2 is PageMediaSize and index 4 is JobJCLQuick, because the missing name was
            // skipped and the indexes shifted down by one after it.
            Assert.Equal("Letter", features[2].SelectedOption.DisplayName);
            Assert.Equal("Off", features[4].SelectedOption.DisplayName);
        }

        [Fact]
        public void SelectedOptionIsWrittenIntoTheTicket()
        {
            IPrintSchemaTicket ticket = SampleRequest().Ticket;
            string[] names = { "PageMediaSize" };
            PrintSchemaFeatureHelper size = new PrintSchemaHelper(ticket, names).Features[0];

            // Setting the helper's SelectedOption goes to the feature's setter, which removes the
            // ticket's Option element and writes a new one for the chosen option.
            size.SelectedOption = size.Options.Single(option => option.DisplayName == "USER SIZE");

            using (StreamReader reader = new StreamReader(ticket.GetReadStream()))
            {
                // The option name is written with whatever prefix is in scope for its namespace,
                // or a generated one, so only the part from the colon on is matched.
                Assert.Contains(":UserSize\"", reader.ReadToEnd());
            }
            // A new helper reads the ticket again, which shows that the choice is stored in the
            // ticket and not only in the first helper.
            Assert.Equal("USER SIZE", new PrintSchemaHelper(ticket, names).Features[0].SelectedOption.DisplayName);
        }

        [Fact]
        public void InkLevelsAreReadFromLiveAndEmbeddedResponses()
        {
            string live = null;
            IPrinterQueue queue = SampleRequest().Queue;
            queue.OnBidiResponseReceived += (sender, e) => live = e.Response;
            queue.SendBidiQuery("\\");

            Assert.Equal(new[] { new KeyValuePair<string, int>("BlackRibbon", 62), new KeyValuePair<string, int>("RedRibbon", 18) },
                new BidiHelper(live).Inks);

            // The mock response is an embedded resource of BidiHelper's assembly; only the ink
            // names are compared, in the order in which BidiHelper meets them.
            using (Stream mock = typeof(BidiHelper).Assembly.GetManifestResourceStream("EvdaRo.bidi_Ink_mock.xml"))
            {
                Assert.Equal(new[] { "BlackInk", "CyanInk", "MagentaInk", "YellowInk" },
                    new BidiHelper(new StreamReader(mock).ReadToEnd()).Inks.Select(ink => ink.Key));
            }
        }
    }
}
