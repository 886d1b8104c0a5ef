/*
 * Stands in for the Windows printer extension API: the Print Schema ticket, its capabilities,
 * features, options and asynchronous operations. The ticket is a Print Schema print ticket XML
 * document held in memory; the capabilities are a Print Schema capabilities XML document. Features,
 * options, parameters and the imageable size are read from and written to those documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Types
{
    public interface IPrintSchemaOption
    {
        string Name { get; }
        string NamespaceUri { get; }
        string DisplayName { get; }
        bool Selected { get; }
    }

    public interface IPrintSchemaFeature
    {
        string Name { get; }
        string NamespaceUri { get; }
        IPrintSchemaOption SelectedOption { get; set; }
    }

    /// <summary>
    /// Only the imageable width and height are imitated here; the platform's
    /// IPrintSchemaPageImageableSize also gives the origin and extent of the imageable area, which
    /// this stub has no members for.
    /// </summary>
    public interface IPrintSchemaPageImageableSize
    {
        uint ImageableSizeWidthInMicrons { get; }
        uint ImageableSizeHeightInMicrons { get; }
    }

    public interface IPrintSchemaCapabilities
    {
        IPrintSchemaFeature GetFeature(string name, string namespaceUri);
        IEnumerable<IPrintSchemaOption> GetOptions(IPrintSchemaFeature feature);
        IPrintSchemaOption GetSelectedOptionInPrintTicket(IPrintSchemaFeature feature);
        IPrintSchemaPageImageableSize PageImageableSize { get; }
    }

    public interface IPrintSchemaTicket
    {
        IPrintSchemaFeature GetFeature(string name, string namespaceUri);
        IPrintSchemaCapabilities GetCapabilities();
        Stream GetReadStream();
        Stream GetWriteStream();
        uint JobCopiesAllDocuments { get; set; }
        IPrintSchemaAsyncOperation ValidateAsync();
        IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket printTicketCommit);
    }

    /// <summary>
    /// This stub offers only Start; the platform's IPrintSchemaAsyncOperation also has Cancel, so
    /// an operation started here cannot be stopped.
    /// </summary>
    public interface IPrintSchemaAsyncOperation
    {
        void Start();
        event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;
    }

    public class PrintSchemaAsyncOperationEventArgs : EventArgs
    {
        public PrintSchemaAsyncOperationEventArgs(int statusHResult, IPrintSchemaTicket ticket)
        {
            StatusHResult = statusHResult;
            Ticket = ticket;
        }

        public int StatusHResult { get; private set; }
        public IPrintSchemaTicket Ticket { get; private set; }
    }

    /// <summary>
    /// Runs its work on a thread-pool thread and raises Completed there with the result.
    /// </summary>
    public class PrintSchemaAsyncOperation : IPrintSchemaAsyncOperation
    {
        private readonly Func<PrintSchemaAsyncOperationEventArgs> work;

        public PrintSchemaAsyncOperation(Func<PrintSchemaAsyncOperationEventArgs> work)
        {
            this.work = work;
        }

        public event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                PrintSchemaAsyncOperationEventArgs args = work();
                if (Completed != null)
                    Completed(this, args);
            });
        }
    }

    /// <summary>
    /// Print Schema namespaces and the qualified names ("psk:PageResolution") that its documents
    /// use in name attributes.
    /// </summary>
    internal static class PrintSchema
    {
        public static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
        public static readonly XNamespace Psk = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public static XName NameOf(XElement element)
        {
            string qname = (string)element.Attribute("name");
            int colon = qname.IndexOf(':');
            return element.GetNamespaceOfPrefix(qname.Substring(0, colon)) + qname.Substring(colon + 1);
        }

        /// <summary>
        /// Writes a name as a qualified name, declaring its namespace on the document's root when
        /// no prefix is in scope for it yet.
        /// </summary>
        public static string QualifiedName(XElement element, XName name)
        {
            string prefix = element.GetPrefixOfNamespace(name.Namespace);
            if (prefix == null)
            {
                XElement root = element.AncestorsAndSelf().Last();
                prefix = "ns" + root.Attributes().Count().ToString("0000");
                root.Add(new XAttribute(XNamespace.Xmlns + prefix, name.NamespaceName));
            }
            return prefix + ":" + name.LocalName;
        }

        public static XElement Find(XElement parent, string kind, XName name)
        {
            return parent.Elements(Psf + kind).FirstOrDefault(e => NameOf(e) == name);
        }

        public static string ValueOf(XElement element)
        {
            return element.Element(Psf + "Value").Value.Trim();
        }
    }

    public class PrintSchemaTicket : IPrintSchemaTicket
    {
        private XDocument document;
        private readonly XDocument capabilities;

        public PrintSchemaTicket(string ticketXml, string capabilitiesXml)
            : this(XDocument.Parse(ticketXml), XDocument.Parse(capabilitiesXml))
        {
        }

        private PrintSchemaTicket(XDocument document, XDocument capabilities)
        {
            this.document = document;
            this.capabilities = capabilities;
        }

        internal XElement Root
        {
            get { return document.Root; }
        }

        public IPrintSchemaFeature GetFeature(string name, string namespaceUri)
        {
            if (PrintSchema.Find(Root, "Feature", XName.Get(name, namespaceUri)) == null)
                return null;
            return new PrintSchemaFeature(this, XName.Get(name, namespaceUri));
        }

        public IPrintSchemaCapabilities GetCapabilities()
        {
            return new PrintSchemaCapabilities(this, capabilities.Root);
        }

        public Stream GetReadStream()
        {
            MemoryStream stream = new MemoryStream();
            document.Save(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// What is written replaces the ticket when the stream is closed.
        /// </summary>
        public Stream GetWriteStream()
        {
            return new WriteStream(this);
        }

        private class WriteStream : MemoryStream
        {
            private PrintSchemaTicket ticket;

            public WriteStream(PrintSchemaTicket ticket)
            {
                this.ticket = ticket;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && ticket != null)
                {
                    ticket.document = XDocument.Load(new MemoryStream(ToArray()));
                    ticket = null;
                }
                base.Dispose(disposing);
            }
        }

        public uint JobCopiesAllDocuments
        {
            get
            {
                XElement parameter = PrintSchema.Find(Root, "ParameterInit", PrintSchema.Psk + "JobCopiesAllDocuments");
                return parameter == null ? 1u : uint.Parse(PrintSchema.ValueOf(parameter));
            }
            set
            {
                XElement parameter = PrintSchema.Find(Root, "ParameterInit", PrintSchema.Psk + "JobCopiesAllDocuments");
                if (parameter == null)
                {
                    parameter = new XElement(PrintSchema.Psf + "ParameterInit",
                        new XAttribute("name", PrintSchema.QualifiedName(Root, PrintSchema.Psk + "JobCopiesAllDocuments")),
                        new XElement(PrintSchema.Psf + "Value", new XAttribute(PrintSchema.Xsi + "type", "xsd:integer")));
                    Root.Add(parameter);
                }
                parameter.Element(PrintSchema.Psf + "Value").Value = value.ToString();
            }
        }

        internal XName SelectedOptionName(XName feature)
        {
            XElement element = PrintSchema.Find(Root, "Feature", feature);
            XElement option = element == null ? null : element.Element(PrintSchema.Psf + "Option");
            return option == null ? null : PrintSchema.NameOf(option);
        }

        internal void Select(XName feature, XName option)
        {
            XElement element = PrintSchema.Find(Root, "Feature", feature);
            element.Elements(PrintSchema.Psf + "Option").Remove();
            element.AddFirst(new XElement(PrintSchema.Psf + "Option",
                new XAttribute("name", PrintSchema.QualifiedName(element, option))));
        }

        /// <summary>
        /// Checks a copy of the ticket against the capabilities: 0x40001 when every selected option
        /// is offered, else 0x40002 with the unknown options replaced by the feature's first option.
        /// </summary>
        public IPrintSchemaAsyncOperation ValidateAsync()
        {
            return new PrintSchemaAsyncOperation(() =>
            {
                PrintSchemaTicket validated = new PrintSchemaTicket(new XDocument(document), capabilities);
                bool conflict = false;
                foreach (XElement feature in validated.Root.Elements(PrintSchema.Psf + "Feature"))
                {
                    XElement offered = PrintSchema.Find(capabilities.Root, "Feature", PrintSchema.NameOf(feature));
                    XElement option = feature.Element(PrintSchema.Psf + "Option");
                    // Only whether each selected option appears in the capabilities is checked;
                    // the platform's validation also resolves conflicts between options through
                    // the driver's constraints, which this stub never does.
                    if (offered == null || option == null
                        || PrintSchema.Find(offered, "Option", PrintSchema.NameOf(option)) != null)
                        continue;
                    conflict = true;
                    validated.Select(PrintSchema.NameOf(feature), PrintSchema.NameOf(offered.Element(PrintSchema.Psf + "Option")));
                }
                return new PrintSchemaAsyncOperationEventArgs(conflict ? 0x40002 : 0x40001, validated);
            });
        }

        public IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket printTicketCommit)
        {
            return new PrintSchemaAsyncOperation(() =>
            {
                using (Stream stream = printTicketCommit.GetReadStream())
                {
                    document = XDocument.Load(stream);
                }
                return new PrintSchemaAsyncOperationEventArgs(0, this);
            });
        }
    }

    public class PrintSchemaCapabilities : IPrintSchemaCapabilities, IPrintSchemaPageImageableSize
    {
        private readonly PrintSchemaTicket ticket;
        private readonly XElement root;

        internal PrintSchemaCapabilities(PrintSchemaTicket ticket, XElement root)
        {
            this.ticket = ticket;
            this.root = root;
        }

        public IPrintSchemaFeature GetFeature(string name, string namespaceUri)
        {
            if (PrintSchema.Find(root, "Feature", XName.Get(name, namespaceUri)) == null)
                return null;
            return new PrintSchemaFeature(ticket, XName.Get(name, namespaceUri));
        }

        public IEnumerable<IPrintSchemaOption> GetOptions(IPrintSchemaFeature feature)
        {
            XName featureName = XName.Get(feature.Name, feature.NamespaceUri);
            XElement element = PrintSchema.Find(root, "Feature", featureName);
            if (element == null)
                return new IPrintSchemaOption[0];
            return element.Elements(PrintSchema.Psf + "Option")
                .Select(option => (IPrintSchemaOption)new PrintSchemaOption(ticket, featureName, PrintSchema.NameOf(option), DisplayNameOf(option)))
                .ToList();
        }

        private static string DisplayNameOf(XElement option)
        {
            XElement property = PrintSchema.Find(option, "Property", PrintSchema.Psk + "DisplayName");
            return property == null ? PrintSchema.NameOf(option).LocalName : PrintSchema.ValueOf(property);
        }

        public IPrintSchemaOption GetSelectedOptionInPrintTicket(IPrintSchemaFeature feature)
        {
            return GetOptions(feature).FirstOrDefault(option => option.Selected);
        }

        public IPrintSchemaPageImageableSize PageImageableSize
        {
            get { return this; }
        }

        public uint ImageableSizeWidthInMicrons
        {
            get { return ImageableSize("ImageableSizeWidth"); }
        }

        public uint ImageableSizeHeightInMicrons
        {
            get { return ImageableSize("ImageableSizeHeight"); }
        }

        private uint ImageableSize(string name)
        {
            XElement size = PrintSchema.Find(root, "Property", PrintSchema.Psk + "PageImageableSize");
            return uint.Parse(PrintSchema.ValueOf(PrintSchema.Find(size, "Property", PrintSchema.Psk + name)));
        }
    }

    public class PrintSchemaFeature : IPrintSchemaFeature
    {
        private readonly PrintSchemaTicket ticket;
        private readonly XName name;

        internal PrintSchemaFeature(PrintSchemaTicket ticket, XName name)
        {
            this.ticket = ticket;
            this.name = name;
        }

        public string Name
        {
            get { return name.LocalName; }
        }

        public string NamespaceUri
        {
            get { return name.NamespaceName; }
        }

        /// <summary>
        /// The capabilities' option that the ticket selects; setting it writes it into the ticket.
        /// </summary>
        public IPrintSchemaOption SelectedOption
        {
            get { return ticket.GetCapabilities().GetSelectedOptionInPrintTicket(this); }
            set { ticket.Select(name, XName.Get(value.Name, value.NamespaceUri)); }
        }
    }

    public class PrintSchemaOption : IPrintSchemaOption
    {
        private readonly PrintSchemaTicket ticket;
        private readonly XName feature;
        private readonly XName name;

        internal PrintSchemaOption(PrintSchemaTicket ticket, XName feature, XName name, string displayName)
        {
            this.ticket = ticket;
            this.feature = feature;
            this.name = name;
            DisplayName = displayName;
        }

        public string Name
        {
            get { return name.LocalName; }
        }

        public string NamespaceUri
        {
            get { return name.NamespaceName; }
        }

        public string DisplayName { get; private set; }

        public bool Selected
        {
            get { return ticket.SelectedOptionName(feature) == name; }
        }
    }
}
