/*
 * Reads the print ticket's features into helpers that the preferences window shows and edits:
 * one PrintSchemaFeatureHelper for each requested feature name that the ticket holds, in the
 * order of the names.
 */
using System.Collections.Generic;
using Dorvefen.Printing.LLCFEPrinterExtension.Types;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Helpers
{
    public class PrintSchemaHelper
    {
        /// <summary>
        /// A feature stands either in the Print Schema keywords or in the printer's own namespace.
        /// </summary>
        private static readonly string[] featureNamespaces = new string[]
        {
            "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords",
            "http://www.dorvefen.com/printschema/2015"
        };

        public PrintSchemaHelper(IPrintSchemaTicket ticket, string[] featureNames)
        {
            Features = new List<PrintSchemaFeatureHelper>();
            IPrintSchemaCapabilities capabilities = ticket.GetCapabilities();
            foreach (string name in featureNames)
            {
                foreach (string namespaceUri in featureNamespaces)
                {
                    IPrintSchemaFeature feature = ticket.GetFeature(name, namespaceUri);
                    if (feature != null)
                    {
                        Features.Add(new PrintSchemaFeatureHelper(feature, capabilities));
                        break;
                    }
                }
            }
        }

        public List<PrintSchemaFeatureHelper> Features { get; private set; }
    }

    public class PrintSchemaFeatureHelper
    {
        public IPrintSchemaFeature _printTicketFeature;

        public PrintSchemaFeatureHelper(IPrintSchemaFeature printTicketFeature, IPrintSchemaCapabilities capabilities)
        {
            _printTicketFeature = printTicketFeature;
            Options = new List<IPrintSchemaOption>();
            IPrintSchemaFeature capabilitiesFeature = capabilities.GetFeature(printTicketFeature.Name, printTicketFeature.NamespaceUri);
            if (capabilitiesFeature != null)
                Options.AddRange(capabilities.GetOptions(capabilitiesFeature));
        }

        /// <summary>
        /// The capabilities' options of the feature, in capabilities order.
        /// </summary>
        public List<IPrintSchemaOption> Options { get; private set; }

        /// <summary>
        /// The ticket's choice as the matching entry of Options, so a combo listing Options selects
        /// it; setting it writes the option into the ticket.
        /// </summary>
        public IPrintSchemaOption SelectedOption
        {
            get
            {
                IPrintSchemaOption selected = _printTicketFeature.SelectedOption;
                if (selected == null)
                    return null;
                return Options.Find(option => option.Name == selected.Name && option.NamespaceUri == selected.NamespaceUri);
            }
            set
            {
                _printTicketFeature.SelectedOption = value;
            }
        }
    }
}
