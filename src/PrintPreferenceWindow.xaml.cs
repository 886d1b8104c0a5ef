/*
 * Fills a print-preferences window from the print ticket and returns the user's choices to the
 * spooler. Initialize must run after construction: it stores the event arguments, ticket and queue
 * that every later handler uses, reads the model number, and maps the ticket's options into the
 * combo boxes. OK copies the combo selections back through PrintSchemaHelper objects, registers a
 * "USER SIZE" spooler form when that size is chosen, rewrites the media width and height
 * parameters in the ticket XML, then validates the ticket asynchronously. Validation then either
 * commits the ticket or asks the user about conflicts, and requestCompleted makes sure the request
 * is completed or cancelled once. A bidi query fills ink status with live data, or with an
 * embedded sample file when the query fails, and the nested RawPrinterHelper wraps winspool calls
 * for forms and for raw jobs such as the firmware file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Win32;
using Dorvefen.Printing.LLCFEPrinterExtension.Types;
using Dorvefen.Printing.LLCFEPrinterExtension.Helpers;

namespace Dorvefen.Printing.LLCFEPrinterExtension
{

    public partial class PrintPreferenceWindow : Window, INotifyPropertyChanged
    {
        public bool bDisablesetGB;
        /// <summary>
        /// Filled in Initialize with each feature helper's ticket feature name in helper order, so
        /// IndexOf returns a helper position, or -1 when the ticket has no such feature.
        /// </summary>
        public List<string> validFeature;
        /// <summary>
        /// Passed to every PrintSchemaHelper the window builds, so it decides which ticket features
        /// those helpers cover.
        /// </summary>
        private static string[] featureNames = new string[]
        {
            "PageResolution",
            "PageOrientation",
            "PageMediaSize",
            "DocumentPrintQuality",
            "Halftone",
            "JobJCLBarcode",
            "JobJCLPDF",
            "JobJCLBcdAlign",
            "JobJCLHorzQZ",
            "JobJCLVertQZ",
            "JobJCLQZFault",
            "JobJCLReqBC",
            "JobJCLGrayAdjust",
            "JobJCLTOF",
            "JobJCLCLIP",
            "JobJCLPaperSizeFault",
            "JobJCLFPPaperSize",
            "JobJCLPageCount",
            "JobJCLJobCtrl",
            "JobJCLQuick"
        };
        public string[,] barcodesettings;
        /// <summary>
        /// Set once in Initialize; supplies the Request that is cancelled or completed, the Ticket
        /// that receives the commit, and the parent window brought forward on close.
        /// </summary>
        private PrinterExtensionEventArgs printerExtensionEventArgs;
        /// <summary>
        /// The ticket that is read, edited through the helpers and the XML rewrite, and then
        /// validated; it is the same object as printerExtensionEventArgs.Ticket.
        /// </summary>
        private IPrintSchemaTicket displayedPrintTicket;
        /// <summary>
        /// Becomes true once the request has been cancelled or completed, so the Closing handler
        /// does not cancel a request that has already finished.
        /// </summary>
        private bool requestCompleted;
        /// <summary>
        /// Indexed by modelno - 1 for the printer-pane picture; with 10 entries, modelno must be
        /// from 1 to 10 or the lookup throws IndexOutOfRangeException.
        /// </summary>
        private string[] ImageNames = new string[]
        {
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png",
            "p800n.png"
        };
        /// <summary>
        /// Media-pane picture per model, indexed by modelno - 1; 10 entries.
        /// </summary>
        private string[] Image2Names = new string[]
        {
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png",
            "p8000-paper.png"
        };
        /// <summary>
        /// Picture shared by both advanced panes, indexed by modelno - 1; 11 entries.
        /// </summary>
        private string[] Image3Names = new string[]
        {
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png",
            "p8000-advanced.png"
        };
        private string[] RotationImageNames = new string[]
        {
            "rotation0.png",
            "rotation90.png",
            "rotation180.png",
            "rotation270.png",
            "rotation0m.png",
            "rotation90m.png",
            "rotation180m.png",
            "rotation270m.png"
        };
        private string[] BarcodeImageNames = new string[]
        {
            "Codabar_S.png",
            "Codabar_S_CD.png",
            "Codabar_A.png",
            "Codabar_A_CD.png",
            "Codabar_B.png",
            "Codabar_B_CD.png",
            "C128_S.png",
            "C128_A.png",
            "C128_B.png",
            "C39_S.png",
            "C39_S_CD.png",
            "C39_A.png",
            "C39_A_CD.png",
            "C39_B.png",
            "C39_B_CD.png",
            "C93_S.png",
            "C93_A.png",
            "C93_B.png",
            "UCC128_S.png",
            "UCC128_A.png",
            "UCC128_B.png",
            "EAN8_S.png",
            "EAN8_S_SCB.png",
            "EAN8_A.png",
            "EAN8_A_SCB.png",
            "EAN8_B.png",
            "EAN8_B_SCB.png",
            "EAN13_S.png",
            "EAN13_S_SCB.png",
            "EAN13_A.png",
            "EAN13_A_SCB.png",
            "EAN13_B.png",
            "EAN13_B_SCB.png",
            "EAN13+2_S.png",
            "EAN13+2_S_SCB.png",
            "EAN13+2_A.png",
            "EAN13+2_A_SCB.png",
            "EAN13+2_B.png",
            "EAN13+2_B_SCB.png",
            "EAN13+5_S.png",
            "EAN13+5_S_SCB.png",
            "EAN13+5_A.png",
            "EAN13+5_A_SCB.png",
            "EAN13+5_B.png",
            "EAN13+5_B_SCB.png",
            "EAN8+2_S.png",
            "EAN8+2_S_SCB.png",
            "EAN8+2_A.png",
            "EAN8+2_A_SCB.png",
            "EAN8+2_B.png",
            "EAN8+2_B_SCB.png",
            "EAN8+5_S.png",
            "EAN8+5_S_SCB.png",
            "EAN8+5_A.png",
            "EAN8+5_A_SCB.png",
            "EAN8+5_B.png",
            "EAN8+5_B_SCB.png",
            "I25_S.png",
            "I25_S_CD.png",
            "I25_A.png",
            "I25_A_CD.png",
            "I25_B.png",
            "I25_B_CD.png",
            "MSIA_S.png",
            "MSIA_A.png",
            "MSIA_B.png",
            "MSIB_S.png",
            "MSIB_A.png",
            "MSIB_B.png",
            "MSIC_S.png",
            "MSIC_A.png",
            "MSIC_B.png",
            "MSID_S.png",
            "MSID_A.png",
            "MSID_B.png",
            "Postnet_S.png",
            "UPCA_S.png",
            "UPCA_S_SCB.png",
            "UPCA_A.png",
            "UPCA_A_SCB.png",
            "UPCA_B.png",
            "UPCA_B_SCB.png",
            "UPCE0_S.png",
            "UPCE0_A.png",
            "UPCE0_B.png",
            "UPCA+2_S.png",
            "UPCA+2_S_SCB.png",
            "UPCA+2_A.png",
            "UPCA+2_A_SCB.png",
            "UPCA+2_B.png",
            "UPCA+2_B_SCB.png",
            "UPCA+5_S.png",
            "UPCA+5_S_SCB.png",
            "UPCA+5_A.png",
            "UPCA+5_A_SCB.png",
            "UPCA+5_B.png",
            "UPCA+5_B_SCB.png",
            "UPCE0+2_S.png",
            "UPCE0+2_A.png",
            "UPCE0+2_B.png",
            "UPCE0+5_S.png",
            "UPCE0+5_A.png",
            "UPCE0+5_B.png",
            "USPSIMB_S.png"
        };

        /// <summary>
        /// Only builds the XAML tree; Initialize must be called before any handler runs, because
        /// they all dereference fields that Initialize sets.
        /// </summary>
        public PrintPreferenceWindow()
        {
            InitializeComponent();
        }

        public void Initialize(PrinterExtensionEventArgs eventArgs)
        {
            printerExtensionEventArgs = eventArgs;

            PrinterQueue = eventArgs.Queue;
            displayedPrintTicket = eventArgs.Ticket;
            UserProperty = eventArgs.UserProperties;

            // The handler is attached before the query is sent so that a quick response still
            // reaches OnBidiResponseReceived.
            PrinterQueue.OnBidiResponseReceived += OnBidiResponseReceived;
	        PrinterQueue.SendBidiQuery("\\");

            // read model no
            modelno = 1;
            // The helpers are built from the ticket as it stands now; the OK handler builds a
            // fresh set later, so these are only used to fill the controls.
            List<PrintSchemaFeatureHelper> featureHelpers = PrintSchemaHelperSource.Features;
            IPrintSchemaCapabilities capable = displayedPrintTicket.GetCapabilities();
            if (capable != null)
            {
                // The model is read from a custom feature in a custom namespace; if the
                // capabilities, the feature or its selected option are missing, modelno stays 1.
                IPrintSchemaFeature modelfeature = capable.GetFeature("JobPrinterModel", "http://www.dorvefen.com/printschema/2015");
                if (modelfeature != null)
                {
                    // The option's display name is parsed as an integer, and a name that is not a
                    // number makes Convert.ToInt32 throw FormatException.
                    IPrintSchemaOption option = capable.GetSelectedOptionInPrintTicket(modelfeature);
                    if (option != null)
                        modelno = Convert.ToInt32(option.DisplayName);
                }

                // read ticket
                using (Stream readStream = displayedPrintTicket.GetReadStream())
                {
                    XElement.Load(readStream);
                }
            }

            // Cached copy count, written back to the ticket when OK or Verify is pressed.
            copycount = displayedPrintTicket.JobCopiesAllDocuments;

            // Position 2 of the helper list is used as the paper-size feature here, in the combo
            // binding and in the OK handler.
            IPrintSchemaOption size = featureHelpers[2].SelectedOption;
            if (size != null)
            {
                // Microns divided by 2.54 gives ten-thousandths of an inch; adding 50 and dividing
                // by 100 rounds that to hundredths. Example: 101600 microns gives 40000, then
                // 40050 / 100 = 400, so nLabelWidth = 400 for a 4 inch width.
                float w = capable.PageImageableSize.ImageableSizeWidthInMicrons / 2.54f;
                long nw = (long)(w + 50);
                long w100 = nw / 100;
                nLabelWidth = (int)w100;
                // Same rounding for the height, so nLabelLength is also in hundredths of an inch.
                float l = capable.PageImageableSize.ImageableSizeHeightInMicrons / 2.54f;
                long nl = (long)(l + 50);
                long l100 = nl / 100;
                nLabelLength = (int)l100;
            }
            // Models below 7 get six named resolution entries; models 7 and up get five DPI-pair
            // entries, so combo indexes mean different things for the two groups.
            if (modelno < 7)
            {
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_HIGH_DENSITY_LQ);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_LETTER_QUALITY);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_NEAR_LETTER_QUALITY);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_NORMAL);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_HIGH_SPEED);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_SUPER_HIGH_SPEED);
            }
            else
            {
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_RES_180BY180);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_RES_120BY180);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_RES_120BY120);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_RES_90BY180);
                PrintResolutionCombo.Items.Add(EvdaRo.Properties.Resources.IDS_RES_90BY90);
            }
            // Models below 7 offer two quality choices; higher models offer one, which the OK
            // handler always maps to option 2.
            if (modelno < 7)
            {
                PrintQualityCombo.Items.Add(EvdaRo.Properties.Resources.IDS_PQ_LETTER_QUALITY);
                PrintQualityCombo.Items.Add(EvdaRo.Properties.Resources.IDS_PQ_DRAFT_QUALITY);
            }else{
                PrintQualityCombo.Items.Add(EvdaRo.Properties.Resources.IDS_PQ_LQ_THAI);
            }
            // validFeature is rebuilt on every Initialize, so a second call does not duplicate
            // names.
            validFeature = new List<string>();
            foreach (PrintSchemaFeatureHelper feature in featureHelpers)
            {
                validFeature.Add(feature._printTicketFeature.Name);
            }
            // The quality feature is looked up by name. Helper option 2 maps to combo index 0 and
            // option 3 to index 1; if neither is selected the combo keeps no selection and OK
            // leaves the ticket's quality unchanged.
            int ires = validFeature.IndexOf("DocumentPrintQuality");
            if (ires >= 0)
              {
                if (modelno < 7)
                {
                    if (featureHelpers[ires].Options[2].Selected) PrintQualityCombo.SelectedIndex = 0;
                    if (featureHelpers[ires].Options[3].Selected) PrintQualityCombo.SelectedIndex = 1;
                }
                else
                {
                    // Higher models show only one quality entry, so it is always preselected.
                    PrintQualityCombo.SelectedIndex = 0;
                }
            }
            // Combo index k corresponds to helper option k + 5; for example, a selected option 7
            // preselects combo index 2. If none of the listed options is selected the combo stays
            // empty.
            ires = validFeature.IndexOf("PageResolution");
            if (ires >= 0)
            {
                if (modelno < 7)
                {
                    if (featureHelpers[ires].Options[5].Selected) PrintResolutionCombo.SelectedIndex = 0;
                    else if (featureHelpers[ires].Options[6].Selected) PrintResolutionCombo.SelectedIndex = 1;
                    else if (featureHelpers[ires].Options[7].Selected) PrintResolutionCombo.SelectedIndex = 2;
                    else if (featureHelpers[ires].Options[8].Selected) PrintResolutionCombo.SelectedIndex = 3;
                    else if (featureHelpers[ires].Options[9].Selected) PrintResolutionCombo.SelectedIndex = 4;
                    else if (featureHelpers[ires].Options[10].Selected) PrintResolutionCombo.SelectedIndex = 5;
                    else if (featureHelpers[ires].Options[11].Selected) PrintResolutionCombo.SelectedIndex = 6;
                }else{
                    if (featureHelpers[ires].Options[5].Selected) PrintResolutionCombo.SelectedIndex = 0;
                    else if (featureHelpers[ires].Options[6].Selected) PrintResolutionCombo.SelectedIndex = 1;
                    else if (featureHelpers[ires].Options[7].Selected) PrintResolutionCombo.SelectedIndex = 2;
                    else if (featureHelpers[ires].Options[8].Selected) PrintResolutionCombo.SelectedIndex = 3;
                    else if (featureHelpers[ires].Options[9].Selected) PrintResolutionCombo.SelectedIndex = 4;
                    else if (featureHelpers[ires].Options[10].Selected) PrintResolutionCombo.SelectedIndex = 5;
                }
            }
            // The combo lists the helper's option objects directly, so SizeCombo.SelectedIndex is
            // the same number as the option index that the OK handler uses.
            SizeCombo.ItemsSource = featureHelpers[2].Options;
            SizeCombo.SelectedItem = featureHelpers[2].SelectedOption;
            // Orientation is bound the same way, so its SelectedIndex indexes
            // featureHelpers[1].Options directly on OK.
            OrientationCombo.ItemsSource = featureHelpers[1].Options;
            OrientationCombo.SelectedItem = featureHelpers[1].SelectedOption;
            {
                // These local arrays hide the fields of the same names inside this block; the
                // local Image2Names has 13 entries and is used only for the print button icon.
                string[] ImageNames = new string[]
                {
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png",
                    "p800n.png"
                };
                string[] Image2Names = new string[]
                {
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png",
                    "p8000.png"
                };

                // modelno - 1 selects the entry, so model 1 uses index 0.
                var uriSource2 = new Uri("Images\\" + ImageNames[modelno - 1], UriKind.Relative);
                BitmapImage bitmap1 = new BitmapImage();
                bitmap1.BeginInit();
                bitmap1.UriSource = uriSource2;
                bitmap1.EndInit();
                // The per-model printer picture is shown in the control named logo.
                logo.Source = bitmap1;

                var uriSource3 = new Uri("Images\\dorvefen logo.png", UriKind.Relative);
                BitmapImage bitmap2 = new BitmapImage();
                bitmap2.BeginInit();
                bitmap2.UriSource = uriSource3;
                bitmap2.EndInit();
                // The brand image is shown in the control named PrinterPic.
                PrinterPic.Source = bitmap2;

                var uriSource4 = new Uri("Images\\btn1img.png", UriKind.Relative);
                BitmapImage bitmap3 = new BitmapImage();
                bitmap3.BeginInit();
                bitmap3.UriSource = uriSource4;
                bitmap3.EndInit();
                // The print button takes a relative path string rather than a bitmap.
                PrintButton.IconImageUri = "Images\\" + Image2Names[modelno - 1];
            }
            // Binding to the window itself lets XAML bindings resolve PrintSchemaHelperSource,
            // BidiHelperSource and the other public properties declared here. It is set last, once
            // the ticket, queue and values that the bindings read are in place.
            DataContext = this;
        }

        private void TextBox1_SelectionChanged(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Rounds half away from zero by rounding the magnitude and restoring the sign. Example: 10
        /// gives 10 / 2.54 = 3.94, plus 0.5 is 4.44, truncated to 4; -10 gives -4.
        /// </summary>
        private long mmtoinch(long lval1)
        {
            float z;
            long ztoL;
            bool bNeg = false;

            if (lval1 < 0)
            {
                bNeg = true;
                lval1 = -1 * lval1;
            }
            // The float division keeps the fraction until the +0.5 truncation does the rounding.
            z = (float)lval1 / 2.54f;
            ztoL = (long)(z + 0.5f);
            if (bNeg)
            {
                ztoL = -1 * ztoL;
            }
            return ztoL;
        }

        /// <summary>
        /// The inverse of mmtoinch, using the same sign handling. Example: 400 gives 1016.0, plus
        /// 0.5 truncates to 1016; -4 gives -10.16, rounded to -10.
        /// </summary>
        private long inchtomm(long lval1)
        {
            float z;
            long ztoL;
            bool bNeg = false;

            if (lval1 < 0)
            {
                bNeg = true;
                lval1 = -1 * lval1;
            }
            // ModifyPrintTicketXml multiplies this result by 100, so rounding here sets the
            // precision of the width and height written to the ticket to 0.1 mm.
            z = (float)lval1 * 2.54f;
            ztoL = (long)(z + 0.5f);
            if (bNeg)
            {
                ztoL = -1 * ztoL;
            }
            return ztoL;
        }

        /// <summary>
        /// Thin wrappers over winspool.drv for opening printers, managing spooler forms and sending
        /// raw byte jobs. Every handle from OpenPrinter has to be released with ClosePrinter.
        /// </summary>
        public class RawPrinterHelper
        {
            /// <summary>
            /// Win32 access masks and limits. The composite masks are ORs of the parts:
            /// PRINTER_ALL_ACCESS = 0xF0000 | 0x4 | 0x8 = 0xF000C and SERVER_ALL_ACCESS = 0x1 | 0x2
            /// | 0xF0000 = 0xF0003.
            /// </summary>
            public struct OpenPrinterAccessCodes
            {
                public const int DELETE = 0x10000;
                public const int READ_CONTROL = 0x20000;
                public const int WRITE_DAC = 0x40000;
                public const int WRITE_OWNER = 0x80000;
                public const int SERVER_ACCESS_ADMINISTER = 0x00000001;
                public const int SERVER_ACCESS_ENUMERATE = 0x00000002;
                public const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
                public const int PRINTER_ACCESS_USE = 0x00000008;
                public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
                public const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
                public const int SERVER_ALL_ACCESS = SERVER_ACCESS_ADMINISTER | SERVER_ACCESS_ENUMERATE | STANDARD_RIGHTS_REQUIRED;
                public const int MAX_PORTNAME_LEN = 64;
                public const int MAX_NETWORKNAME_LEN = 49;
                public const int MAX_SNMP_COMMUNITY_STR_LEN = 33;
                public const int MAX_QUEUENAME_LEN = 33;
                public const int MAX_IPADDR_STR_LEN = 16;
                /// <summary>
                /// The error GetLastError reports when a buffer passed to calls such as GetForm is
                /// too small for the result.
                /// </summary>
                public const int ERROR_INSUFFICIENT_BUFFER = 122;
                public const int ERROR_INVALID_FLAGS = 1004;
            } 
            /// <summary>
            /// Passed to OpenPrinter; null datatype and devmode pointers leave the printer defaults
            /// in place, and DesiredAccess holds one of the masks above.
            /// </summary>
            public struct PRINTER_DEFAULTS
            {
                public IntPtr pDatatype;
                public IntPtr pDevMode;
                public int DesiredAccess;
            }
            /// <summary>
            /// Form size in thousandths of a millimetre, as spooler forms expect.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct structSize
            {
                public int width;
                public int height;
            }

            /// <summary>
            /// Imageable rectangle in thousandths of a millimetre, measured from the form's
            /// top-left corner.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct structRect
            {
                public int left;
                public int top;
                public int right;
                public int bottom;
            }

            /// <summary>
            /// The fields follow in order with natural alignment: Flags, the name pointer, the
            /// size and the imageable rectangle, so the pointer takes its own width in 32-bit and
            /// 64-bit processes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct FormInfo1
            {
                [MarshalAs(UnmanagedType.U4)]
                public uint Flags;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string pName;
                public structSize Size;
                public structRect ImageableArea;
            }


            /// <summary>
            /// Registers a new form from a level-1 form structure; it returns false if the form
            /// cannot be added, and the reason is read with Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("winspool.Drv", EntryPoint = "AddFormW", SetLastError = true,
                CharSet = CharSet.Unicode, ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]

            public static extern bool AddForm(
            IntPtr phPrinter, 
            [MarshalAs(UnmanagedType.I4)]int level,
            ref FormInfo1 form);
            /// <summary>
            /// Opens a printer by its ANSI name and returns the handle in hPrinter; it returns
            /// false and leaves the handle unusable on failure.
            /// </summary>
            [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true,
            CharSet = CharSet.Ansi, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
            public static extern bool OpenPrinter(
            [MarshalAs(UnmanagedType.LPStr)] string szPrinter,  
            out IntPtr hPrinter,                                
            PRINTER_DEFAULTS pd);

            /// <summary>
            /// Removes a named form; the OK handler calls it before AddForm so that the form can be
            /// registered again with new dimensions.
            /// </summary>
            [DllImport("winspool.Drv", EntryPoint = "DeleteForm", SetLastError = true,
                CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            internal static extern bool DeleteForm(IntPtr phPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pName);


            // SetForm()
            // the Windows API function for adding/updating a form.
            [DllImport("winspool.Drv", EntryPoint = "SetFormW", SetLastError = true,
                CharSet = CharSet.Unicode, ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall)]
            internal static extern bool SetForm(IntPtr phPrinter, string paperName, [MarshalAs(UnmanagedType.I4)]int level, ref FormInfo1 form);
            // net 'get form'
       	    [DllImport("winspool.drv", EntryPoint = "GetFormA", SetLastError = true,
            CharSet = CharSet.Ansi, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
            public static extern int GetForm(IntPtr hPrinter, string pFormName, int Level, ref byte pForm, int cbBuf, ref int pcbNeeded);
            /// The ClosePrinter function closes a handle to a printer.
            [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true,
            CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool ClosePrinter(IntPtr hPrinter);
            /// The StartDocPrinter function notifies the spooler that a document is to be spooled for printing.
            [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true,
                CharSet = CharSet.Ansi, ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
            /// The EndDocPrinter function ends a print job for the specified printer.
            [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true,
                ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool EndDocPrinter(IntPtr hPrinter);
            /// The StartPagePrinter function notifies the spooler that a page is about to be printed.
            [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true,
                ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool StartPagePrinter(IntPtr hPrinter);
            /// The EndPagePrinter function notifies the spooler that the application is ending a page.
            [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true,
                ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool EndPagePrinter(IntPtr hPrinter);
            /// The WritePrinter function writes data to a printer.
            [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true,
                ExactSpelling = true,
                CallingConvention = CallingConvention.StdCall), SuppressUnmanagedCodeSecurity]
            public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
            /// SendBytesToPrinter()
            /// When the function is given a printer name and an unmanaged array
            /// of bytes, the function sends those bytes to the print queue.
            /// Returns true on success, false on failure.
            public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
            {
                // dwWritten receives the byte count the spooler accepted; dwError keeps the last
                // Win32 error when the send fails.
                Int32 dwError = 0, dwWritten = 0;
                IntPtr hPrinter = IntPtr.Zero;
                DOCINFOA di = new DOCINFOA();
                bool bSuccess = false; // Assume failure unless you specifically succeed.
                // The document name appears in the print queue while the job is spooled.
                di.pDocName = "Firmware download";
                // The datatype tells the spooler how to treat the bytes written to this job.
                di.pDataType = "XPS_PASS";
                // Use access is enough to open a job on the printer.
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS{ pDatatype = IntPtr.Zero, pDevMode = IntPtr.Zero, DesiredAccess = OpenPrinterAccessCodes.PRINTER_ACCESS_USE};

                // Each stage runs only if the one before it succeeded, and each successful start
                // is matched by its end call in reverse order, so the handle and job are released
                // even when writing fails.
                if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, pd))
                {
                    if (StartDocPrinter(hPrinter, 1, di))
                    {
                        if (StartPagePrinter(hPrinter))
                        {
                            // Write your bytes.
                            bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                            // EndPagePrinter runs whether or not WritePrinter succeeded.
                            EndPagePrinter(hPrinter);
                        }
                        EndDocPrinter(hPrinter);
                    }
                    ClosePrinter(hPrinter);
                }
                // If you did not succeed, GetLastError may give you a clue as to why.
                if (bSuccess == false)
                {
                    dwError = Marshal.GetLastWin32Error();
                }
                // The result reflects only WritePrinter's return value; a failure at an earlier
                // stage leaves it false.
                return bSuccess;
            }
            /// SendFileToPrinter()
            /// When the function is given a file name, it opens the file, reads
            /// the contents into a byte array, and calls SendBytesToPrinter to send
            /// those bytes to the printer.
            public static bool SendFileToPrinter(string szPrinterName, string szFileName)
            {
                // Open the file.
                using (FileStream fs = new FileStream(szFileName, FileMode.Open, FileAccess.Read))
                {
                    // Create a BinaryReader on the file.
                    BinaryReader br = new BinaryReader(fs);
                    // The whole file is read into memory at once, so the file size is limited by
                    // available memory and by Convert.ToInt32 below, which throws
                    // OverflowException above int.MaxValue bytes.
                    Byte[] bytes = new Byte[fs.Length];
                    bool bSuccess = false;
                    // Unmanaged pointer.
                    IntPtr pUnmanagedBytes = IntPtr.Zero;
                    // FileStream has already thrown if the file does not exist or cannot be read.
                    int nLength = Convert.ToInt32(fs.Length);
                    // Read contents of the file into the array.
                    bytes = br.ReadBytes(nLength);
                    // Allocate some unmanaged memory for those bytes.
                    pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
                    // Copy the managed byte array into the unmanaged array.
                    Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
                    // Send the unmanaged bytes to the printer.
                    bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
                    // Free the unmanaged memory that you allocated earlier.
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                    // The unmanaged copy is freed before the result is returned.
                    return bSuccess;
                }
            }
            /// <summary>
            /// Converts the string to ANSI bytes in unmanaged memory and sends it as one job.
            /// </summary>
            public static bool SendStringToPrinter(string szPrinterName, string szString)
            {
                IntPtr pBytes;
                Int32 dwCount;
                // The byte count is the string's character count, which matches the converted
                // buffer when every character takes one ANSI byte.
                dwCount = szString.Length;
                // StringToCoTaskMemAnsi allocates memory that must be freed with FreeCoTaskMem,
                // which happens after the send.
                pBytes = Marshal.StringToCoTaskMemAnsi(szString);
                bool bSuccess = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
                Marshal.FreeCoTaskMem(pBytes);
                return bSuccess;
            }
            /// <summary>
            /// Sequential ANSI layout for StartDocPrinter level 1; leaving pOutputFile null sends
            /// the job to the printer rather than to a file.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            public class DOCINFOA
            {
                [MarshalAs(UnmanagedType.LPStr)]
                public string pDocName;
                [MarshalAs(UnmanagedType.LPStr)]
                public string pOutputFile;
                [MarshalAs(UnmanagedType.LPStr)]
                public string pDataType;
            }
        }
        /// <summary>
        /// Shows the printer settings pane and puts the per-model printer picture in the logo
        /// image.
        /// </summary>
        private void ShowCardPrinter()
        {
            PrinterPane.Visibility = Visibility.Visible;
            MediaPane.Visibility = Visibility.Collapsed;
            AdvancedPane.Visibility = Visibility.Collapsed;
            Advanced2Pane.Visibility = Visibility.Collapsed;

            var uriSource2 = new Uri("Images\\" + ImageNames[modelno - 1], UriKind.Relative);
            BitmapImage bitmap1 = new BitmapImage();
            bitmap1.BeginInit();
            bitmap1.UriSource = uriSource2;
            bitmap1.EndInit();
            logo.Source = bitmap1;
        }

        /// <summary>
        /// Shows only the media pane and swaps the logo picture for the model's media image from
        /// the field array.
        /// </summary>
        private void ShowMedia()
        {
            PrinterPane.Visibility = Visibility.Collapsed;
            MediaPane.Visibility = Visibility.Visible;
            AdvancedPane.Visibility = Visibility.Collapsed;
            Advanced2Pane.Visibility = Visibility.Collapsed;

            var uriSource2 = new Uri("Images\\" + Image2Names[modelno - 1], UriKind.Relative);
            BitmapImage bitmap1 = new BitmapImage();
            bitmap1.BeginInit();
            bitmap1.UriSource = uriSource2;
            bitmap1.EndInit();
            logo.Source = bitmap1;
        }
        /// <summary>
        /// Collapses all four content panes, leaving the content area empty.
        /// </summary>
        private void ShowImage()
        {
            PrinterPane.Visibility = Visibility.Collapsed;
            MediaPane.Visibility = Visibility.Collapsed;
            AdvancedPane.Visibility = Visibility.Collapsed;
            Advanced2Pane.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Shows the pane holding the firmware button; it shares its picture with ShowAdvanced2.
        /// </summary>
        private void ShowAdvanced()
        {
            PrinterPane.Visibility = Visibility.Collapsed;
            MediaPane.Visibility = Visibility.Collapsed;
            AdvancedPane.Visibility = Visibility.Visible;
            Advanced2Pane.Visibility = Visibility.Collapsed;

            var uriSource2 = new Uri("Images\\" + Image3Names[modelno - 1], UriKind.Relative);
            BitmapImage bitmap1 = new BitmapImage();
            bitmap1.BeginInit();
            bitmap1.UriSource = uriSource2;
            bitmap1.EndInit();
            logo.Source = bitmap1;
        }

        /// <summary>
        /// Shows the second advanced pane, using the same Image3Names picture as ShowAdvanced.
        /// </summary>
        private void ShowAdvanced2()
        {
            PrinterPane.Visibility = Visibility.Collapsed;
            MediaPane.Visibility = Visibility.Collapsed;
            AdvancedPane.Visibility = Visibility.Collapsed;
            Advanced2Pane.Visibility = Visibility.Visible;

            var uriSource2 = new Uri("Images\\" + Image3Names[modelno - 1], UriKind.Relative);
            BitmapImage bitmap1 = new BitmapImage();
            bitmap1.BeginInit();
            bitmap1.UriSource = uriSource2;
            bitmap1.EndInit();
            logo.Source = bitmap1;
        }

        /// <summary>
        /// Releases any held resources, bring this window to the foreground,
        /// and cancels the print job if the user has not completed the request.
        /// </summary>
        private void PrintPreferenceWindow_Closing(object sender, EventArgs e)
        {
            // The parent window is brought forward so focus returns to the application that opened
            // these preferences.
            WindowHelper.SetForegroundWindow(printerExtensionEventArgs.WindowParent);

            // Any close that has not already completed or cancelled the request, including the
            // title-bar close button, cancels it here; the flag stops a second cancel.
            if (!requestCompleted)
            {
                printerExtensionEventArgs.Request.Cancel(1, "The user cancelled the operation.");
                requestCompleted = true;
            }
        }

        /// <summary>
        /// Dispatches on the control's x:Name; a name that matches no case does nothing, so
        /// renaming a button in XAML silently disconnects it.
        /// </summary>
        private void DynamicButton_Click(object sender, RoutedEventArgs e)
        {
            ImageButton.DynamicImageButton button = (ImageButton.DynamicImageButton)sender;
            switch (button.Name)
            {
                case "PrintButton":
                    ShowCardPrinter();
                    break;
                case "MediaButton":
                    ShowMedia();
                    break;
                case "AdvancedButton":
                    ShowAdvanced();
                    break;
                case "BarcodesButton":
                    ShowAdvanced2();
                    break;
            }
        }

        private void EnableDisablePrintItems(bool bDisable)
        {

        }
        private void EnableDisableMediaItems(bool bDisable)
        {

        }
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            switch (checkBox.Name)
            {
                case "Mirror":
                    break;
                case "PrintUseDefaults":
                    break;
            }
        }

        /// <summary>
        /// Several combos are wired to this handler, but only SizeCombo has a case; selections in
        /// the others fall through with no effect.
        /// </summary>
        private void combo_selected(object sender, RoutedEventArgs e)
        {

            ComboBox combo = (ComboBox)sender;
            SolidColorBrush greyBrush = new SolidColorBrush();
            // Opaque light grey marks the custom-size controls as inactive; black marks them
            // active.
            greyBrush.Color = Color.FromArgb(255, 192, 192, 192);
            SolidColorBrush blackBrush = new SolidColorBrush();
            blackBrush.Color = Color.FromArgb(255, 0, 0, 0);

            switch (combo.Name)
            {
                case "SizeCombo":
                    IPrintSchemaOption opt = (IPrintSchemaOption)combo.SelectedItem;
                    // The width and length controls are enabled only when the selected size's
                    // display name is exactly "USER SIZE" or "Custom media size"; every other size
                    // disables and greys them.
                    if ((opt.DisplayName == "USER SIZE") || (opt.DisplayName == "Custom media size"))
                    {
                       PaperWidthText.IsEnabled = true;
                       PaperWidthText.Foreground = blackBrush;
                       PaperWidthScrollBar.IsEnabled = true;
                       PaperWidthScrollBar.Foreground = blackBrush;
                       PaperLengthText.IsEnabled = true;
                       PaperLengthText.Foreground = blackBrush;
                       PaperLengthScrollBar.IsEnabled = true;
                       PaperLengthScrollBar.Foreground = blackBrush;
                    }
                    else
                    {
                       PaperWidthText.IsEnabled = false;
                       PaperWidthText.Foreground = greyBrush;
                       PaperWidthScrollBar.IsEnabled = false;
                       PaperWidthScrollBar.Foreground = greyBrush;
                       PaperLengthText.IsEnabled = false;
                       PaperLengthText.Foreground = greyBrush;
                       PaperLengthScrollBar.IsEnabled = false;
                       PaperLengthScrollBar.Foreground = greyBrush;
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles every plain button by x:Name; OK and Verify share the path that writes the
        /// selections back and differ only at the end.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            switch (button.Name)
            {
                case "FirmwareUpdate":
                    // Configure open file dialog box 
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                    dlg.FileName = ""; // Default file name 
                    dlg.DefaultExt = ".prg"; // Default file extension 
                    // Only .prg files are listed in the dialog.
                    dlg.Filter = "Firmware file (.prg)|*.prg"; // Filter files by extension 
                    // Show open file dialog box 
                    Nullable<bool> result = dlg.ShowDialog();
                    // Process open file dialog box results 
                    if (result == true)
                    {
                        // Open document 
                        string filename = dlg.FileName;
                        // The printer is opened by the window's Title, so the title must hold the
                        // printer's name for the file to reach the right queue; a failed send is
                        // not reported to the user.
                        RawPrinterHelper.SendFileToPrinter(Title, filename);
                    }
                    break;
                case "CancelButton":
                    CancelRequestAndCloseWindow();
                    break;
                case "AboutButton":
                    // The About window shares this window's DataContext, so it binds to the same
                    // properties.
                    var about = new AboutWindow();
                    about.DataContext = this;
                    about.ShowDialog();
                    break;
                case "OkButton":
                case "VerifyButton":
                    // Disabling OK stops further clicks while validation and commit run; Verify
                    // leaves it enabled.
                    if (button.Name == "OkButton")
                        OkButton.IsEnabled = false;
                    // A fresh set of helpers is built from the current ticket; the combo indexes
                    // below select from these new option lists.
                    List<PrintSchemaFeatureHelper> featureHelpers = PrintSchemaHelperSource.Features;

                    // OrientationCombo is bound to the same option list, so its index selects the
                    // matching option.
                    featureHelpers[1].SelectedOption = featureHelpers[1].Options[OrientationCombo.SelectedIndex];
                    // A size is written back only when one is selected; SelectedIndex is -1 when
                    // nothing is selected.
                    if (SizeCombo.SelectedIndex >= 0)
                    {
                        featureHelpers[2].SelectedOption = featureHelpers[2].Options[SizeCombo.SelectedIndex];
                    }
                    // Only the display name "USER SIZE" registers a spooler form here; any other
                    // size skips form handling.
                    if ((featureHelpers[2].SelectedOption.DisplayName == "USER SIZE"))
                    {
                        IntPtr hPrinter = IntPtr.Zero;
                        RawPrinterHelper.PRINTER_DEFAULTS pds = new RawPrinterHelper.PRINTER_DEFAULTS();
                        pds.pDatatype = IntPtr.Zero;
                        pds.pDevMode = IntPtr.Zero;
                        pds.DesiredAccess = RawPrinterHelper.OpenPrinterAccessCodes.PRINTER_ACCESS_USE;
                        // The handle is opened on the queue's own name, not on the window title
                        // used for firmware.
                        RawPrinterHelper.OpenPrinter(PrinterQueue.Name.Normalize(), out hPrinter, pds);
                        // The existing form is deleted first so the following AddForm can register
                        // it again with the new size.
                        RawPrinterHelper.DeleteForm(hPrinter, "USER SIZE");
                        RawPrinterHelper.FormInfo1 form = new RawPrinterHelper.FormInfo1();
                        form.Flags = 0;
                        form.pName = "USER SIZE";
                        // Hundredths of an inch times 254 gives thousandths of a millimetre.
                        // Example: nLabelWidth 400 gives 101600, which is 101.6 mm or 4 inches.
                        form.Size.width = nLabelWidth * 254;
                        form.Size.height = nLabelLength * 254;
                        form.ImageableArea.left = 0;
                        // The imageable area covers the whole form with no margins.
                        form.ImageableArea.right = form.Size.width;
                        form.ImageableArea.top = 0;
                        form.ImageableArea.bottom = form.Size.height;
                        // When AddForm succeeds, SetForm writes the same values again under the
                        // same name.
                        if (RawPrinterHelper.AddForm(hPrinter, 1, ref form) == false)
                        {
                            StringBuilder sb = new StringBuilder();
                            // The error text with the Win32 code is shown to the user.
                            sb.AppendFormat("Failed to add the custom paper size {0}", Marshal.GetLastWin32Error());
                            MessageBox.Show(this, sb.ToString());
                        }
                        else
                        {
                            RawPrinterHelper.SetForm(hPrinter, "USER SIZE", 1, ref form);
                        }
                        // The handle is closed whether AddForm succeeded or failed.
                        RawPrinterHelper.ClosePrinter(hPrinter);
                    }
                    // The reverse of the mapping in Initialize: combo index k selects helper
                    // option k + 5, for example index 2 selects option 7. Quality index 0 selects
                    // option 2 and index 1 selects option 3.
                    if (modelno < 7)
                    {
                        if (PrintResolutionCombo.SelectedIndex == 0) featureHelpers[0].SelectedOption = featureHelpers[0].Options[5];
                        if (PrintResolutionCombo.SelectedIndex == 1) featureHelpers[0].SelectedOption = featureHelpers[0].Options[6];
                        if (PrintResolutionCombo.SelectedIndex == 2) featureHelpers[0].SelectedOption = featureHelpers[0].Options[7];
                        if (PrintResolutionCombo.SelectedIndex == 3) featureHelpers[0].SelectedOption = featureHelpers[0].Options[8];
                        if (PrintResolutionCombo.SelectedIndex == 4) featureHelpers[0].SelectedOption = featureHelpers[0].Options[9];
                        if (PrintResolutionCombo.SelectedIndex == 5) featureHelpers[0].SelectedOption = featureHelpers[0].Options[10];
                        if (PrintResolutionCombo.SelectedIndex == 6) featureHelpers[0].SelectedOption = featureHelpers[0].Options[11];

                        if (PrintQualityCombo.SelectedIndex == 0) featureHelpers[3].SelectedOption = featureHelpers[3].Options[2];
                        if (PrintQualityCombo.SelectedIndex == 1) featureHelpers[3].SelectedOption = featureHelpers[3].Options[3];
                    }
                    else
                    {
                        if (PrintResolutionCombo.SelectedIndex == 0) featureHelpers[0].SelectedOption = featureHelpers[0].Options[5];
                        if (PrintResolutionCombo.SelectedIndex == 1) featureHelpers[0].SelectedOption = featureHelpers[0].Options[6];
                        if (PrintResolutionCombo.SelectedIndex == 2) featureHelpers[0].SelectedOption = featureHelpers[0].Options[7];
                        if (PrintResolutionCombo.SelectedIndex == 3) featureHelpers[0].SelectedOption = featureHelpers[0].Options[8];
                        if (PrintResolutionCombo.SelectedIndex == 4) featureHelpers[0].SelectedOption = featureHelpers[0].Options[9];
                        if (PrintResolutionCombo.SelectedIndex == 5) featureHelpers[0].SelectedOption = featureHelpers[0].Options[10];

                        // Models 7 and up have a single quality choice, so option 2 is always
                        // written.
                        featureHelpers[3].SelectedOption = featureHelpers[3].Options[2];
                    }
                    // Copies go straight onto the ticket rather than through a feature helper.
                    displayedPrintTicket.JobCopiesAllDocuments = copycount;

                    // Runs after the helper and copy changes, so its XML rewrite is the last
                    // change made before the ticket is refreshed or validated.
                    ModifyPrintTicketXml();

                    if (button.Name == "VerifyButton")
                    {
                        // Verify only raises the change for PrintSchemaHelperSource, so bindings
                        // rebuild helpers from the edited ticket; nothing is validated, committed
                        // or closed.
                        propertyChanged(this, new PropertyChangedEventArgs("PrintSchemaHelperSource"));
                    }
                    else
                    {
                        // Validation is asynchronous. The modal overlay is placed at a fixed
                        // rectangle, at 255,200 with size 200 by 60, and its Completed event
                        // carries the result to PrintTicketValidateCompleted.
                        IPrintSchemaAsyncOperation asyncOperation = displayedPrintTicket.ValidateAsync();
                        Rect workItemRect = new Rect(255, 200, 200, 60);
                        ValidationModalDialog.Arrange(workItemRect);
                        // The handler is attached before StartAsyncOperation so that a quick
                        // completion is not missed.
                        this.ValidationModalDialog.Completed += PrintTicketValidateCompleted;
                        this.ValidationModalDialog.StartAsyncOperation(asyncOperation);
                    }
                    break;
            }
        }
 
        private void CloseWindow()
        {
            // BeginInvoke queues Close on the UI thread, so this can be called from other threads
            // and the close runs after the current handler returns.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
            }));
            }

        /// <summary>
        /// PrintQueue
        /// </summary>
        public IPrinterQueue PrinterQueue
        {
            get;
            // Set only in Initialize from the event arguments.
            private set;
        }

        /// <summary>
        /// Text telling whether the ink data shown is live or from the embedded sample; the bidi
        /// handlers set it.
        /// </summary>
        public string InkStatusTitle
        {
            get;
            private set;
        }
        /// <summary>
        /// ModelNumber
        /// </summary>
        public int modelno { get; set; }

        public bool bInitialised{ get; set; }

        /// <summary>
        /// Copy count read from the ticket in Initialize and written back on OK or Verify.
        /// </summary>
        public uint copycount { get; set; }
        public int nLabelsPerCut { get; set; }
        public int nPaperFeedShift { get; set; }
        public int nBatchSize { get; set; }
        public int nIntensity { get; set; }
        public int nSFCC { get; set; }
        /// <summary>
        /// Label width in hundredths of an inch, derived from the imageable width in Initialize;
        /// used for the "USER SIZE" form and the ticket's width parameter.
        /// </summary>
        public int nLabelWidth { get; set; }
        /// <summary>
        /// Label length in the same hundredths-of-an-inch unit, used the same way as nLabelWidth
        /// for the height.
        /// </summary>
        public int nLabelLength { get; set; }
        public int nxShift { get; set; }
        public int nyShift { get; set; }
        public int bPrnUseDefaults { get; set; }
        public int bMediaUseDefaults { get; set; }
        public int bMirror { get; set; }
        public int bHeadfirstfeed { get; set; }
        public int bSlashZero { get; set; }
        public int bDarkerbar { get; set; }
        public int bGuardbars { get; set; }
        public int bBarcodeChecksum { get; set; }
        public int bRFIDEnableTagLock { get; set; }
        public string PrinterImagePath { get; set; }
        public IPrinterPropertyBag UserProperty { get; set; }
    
        /// <summary>
        /// Each read builds a new helper from the ticket's current content, so raising a change for
        /// this property makes bindings pick up edits made to the ticket.
        /// </summary>
        public PrintSchemaHelper PrintSchemaHelperSource
        {
            get
            {
                return new PrintSchemaHelper(this.displayedPrintTicket, featureNames);
            }
        }

        /// <summary>
        /// BidiHelperSource
        /// </summary>
        public BidiHelper BidiHelperSource
        {
            get;
            private set;
        }

        /// <summary>
        /// Custom accessors update the backing delegate propertyChanged without a lock, so
        /// subscribers can be added or removed from any thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handlerPrevious;
                PropertyChangedEventHandler handler = propertyChanged;
                // The loop combines the handler with a snapshot of propertyChanged and stores the
                // result only if propertyChanged still equals that snapshot; if another thread
                // changed propertyChanged in the meantime, CompareExchange returns the newer value
                // and the loop tries again.
                do
                {
                    handlerPrevious = handler;
                    PropertyChangedEventHandler handlerNew = (PropertyChangedEventHandler)Delegate.Combine(handlerPrevious, value);
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, handlerNew, handlerPrevious);
                } while (handler != handlerPrevious);
            }
            remove
            {
                PropertyChangedEventHandler handlerPrevious;
                PropertyChangedEventHandler handler = propertyChanged;
                // Same compare-and-retry loop as add, using Delegate.Remove so that a concurrent
                // change is not lost.
                do
                {
                    handlerPrevious = handler;
                    PropertyChangedEventHandler handlerNew = (PropertyChangedEventHandler)Delegate.Remove(handlerPrevious, value);
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, handlerNew, handlerPrevious);
                } while (handler != handlerPrevious);
            }
        }

        /// <summary>
        /// Backing delegate for PropertyChanged; the class raises it directly by invoking propertyChanged.
        /// </summary>
        PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Handle the BIDI response received event.
        /// Execute on UI thread whenever the data frame is not empty.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Received the PrinterQueueEventArgs.</param>
        private void OnBidiResponseReceived(object sender, PrinterQueueEventArgs e)
        {
            // Mock the ink status.
            if (e.StatusHResult != 0)
            {

                // A nonzero status means the query failed, so the embedded sample data is shown
                // instead of a response.
                this.MockInkStatus();
                return;
            }

            // Parses the response text; the change notification then lets bindings re-read
            // BidiHelperSource, and it is raised only when someone has subscribed.
            this.BidiHelperSource = new BidiHelper(e.Response);
            
            if (propertyChanged != null)
            {
                this.propertyChanged(this, new PropertyChangedEventArgs("BidiHelperSource"));
            }

            this.InkStatusTitle = "Ink status (Live data)";
        }

        /// <summary>
        /// Mock the ink status value
        /// </summary>
        private void MockInkStatus()
        {
            // The sample is an XML file embedded in this assembly and read by its manifest
            // resource name.
            var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // If no resource has that name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            System.IO.Stream mockData = currentAssembly.GetManifestResourceStream("EvdaRo.bidi_Ink_mock.xml");
            System.IO.StreamReader reader = new System.IO.StreamReader(mockData);
            string data = reader.ReadToEnd();

            this.BidiHelperSource = new BidiHelper(data);

            if (propertyChanged != null)
            {
                this.propertyChanged(this, new PropertyChangedEventArgs("BidiHelperSource"));
            }

            this.InkStatusTitle = "Ink status (Mocked data)";
        }

        /// <summary>
        /// Cancels the print job and closes the application.
        /// </summary>
        private void CancelRequestAndCloseWindow()
        {
            // The flag is set before the close is queued, so the Closing handler does not cancel
            // the request a second time.
            printerExtensionEventArgs.Request.Cancel(1, "User cancelled the operation");
            requestCompleted = true;
            CloseWindow();
        }

        /// <summary>
        /// Executes upon completion of a call to IPrintSchemaTicket.ValidateAsync
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Contains the results of a call to IPrintSchemaAsyncOperation.</param>
        private void PrintTicketValidateCompleted(object sender, PrintSchemaAsyncOperationEventArgs e)
        {
            // Detached here because OK attaches it again on each click.
            this.ValidationModalDialog.Completed -= PrintTicketValidateCompleted;
            // Only a status of exactly 0x40001 goes straight to commit; every other status,
            // including 0, goes to conflict handling. Both paths run on the UI thread through
            // Dispatcher.Invoke because they use the window.
            if (e.StatusHResult == 0x40001)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    CommitPrintTicketAsync(e.Ticket);
                }));
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    HandleTicketConstraints(e.Ticket);
                }));
            }
        }

        /// <summary>
        /// Resolves constraints conflicts in the print ticket.
        /// </summary>
        private void HandleTicketConstraints(IPrintSchemaTicket validatedTicket)
        {
            // The message and caption come from the resource strings, so their wording is set
            // outside this file.
            string message = EvdaRo.Strings.SelectionConflictsFound;
            string caption = EvdaRo.Strings.SelectionConflictsTitle;

            // The dialog is owned by this window and offers Yes, No and Cancel.
            MessageBoxResult result = MessageBox.Show(this, message, caption, MessageBoxButton.YesNoCancel);

            // Yes commits the validated ticket; No and Cancel keep the window open with refreshed
            // bindings so the user can change the settings.
            if (result == MessageBoxResult.Yes)
            {
                CommitPrintTicketAsync(validatedTicket);
            }
            else
            {
                // propertyChanged is invoked directly; the window remains open and OK is enabled
                // again so the changed settings can be applied.
                this.propertyChanged(this, new PropertyChangedEventArgs("PrintSchemaHelperSource"));
                OkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Call IPrintSchemaTicket.CommitAsync.
        /// </summary>
        private void CommitPrintTicketAsync(IPrintSchemaTicket validatedTicket)
        {
            // The validated ticket is committed onto the request's ticket, which is the same
            // object as displayedPrintTicket.
            IPrintSchemaAsyncOperation commitAsyncOperation = printerExtensionEventArgs.Ticket.CommitAsync(validatedTicket);
            // The completion handler is attached before Start so that a quick completion is not
            // missed.
            commitAsyncOperation.Completed += PrintTicketCommitCompleted;
            commitAsyncOperation.Start();
        }

        /// <summary>
        /// Executes upon completion of a call to the Ticket.CommitAsync.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Contains the results of a call to IPrintSchemaAsyncOperation.</param>
        private void PrintTicketCommitCompleted(object sender, PrintSchemaAsyncOperationEventArgs e)
        {
            // The request is completed and the window closed without checking the commit's status.
            CompleteRequestAndCloseWindow();
        }

        /// <summary>
        /// Completes the request and closes the window.
        /// </summary>
        private void CompleteRequestAndCloseWindow()
        {
            // Invoke runs Complete on the UI thread and waits for it; the flag is set afterwards
            // and before the queued close, so the Closing handler does not cancel the finished
            // request.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.printerExtensionEventArgs.Request.Complete();
            }));

            this.requestCompleted = true;
            CloseWindow();
        }

        /// <summary>
        /// Replaces the media width and height parameters in the ticket XML with values derived
        /// from nLabelWidth and nLabelLength, then writes the whole tree back to the ticket.
        /// </summary>
        private void ModifyPrintTicketXml()
        {
            XElement XMLtree = null;
            XNamespace xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            XNamespace psfNs = XNamespace.Get("http://www.dorvefen.com/printschema/2015");
            XNamespace pskNs = XNamespace.Get("http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords");
            XNamespace psfNsElement = XNamespace.Get("http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework");
                 
            // read print ticket.
            using (Stream readStream = displayedPrintTicket.GetReadStream())
            {
                // The ticket is parsed again here, so the tree reflects whatever was written to it
                // before this call.
                XMLtree = XElement.Load(readStream);
            }

            System.Xml.XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());

            // Only the psf prefix is registered, because it is the only prefix the XPath below
            // uses.
            ns.AddNamespace("psf", "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework");

            // Matching on the text after the colon finds the parameter whatever namespace prefix
            // the ticket uses in its name attribute.
            string xpath0 = "//psf:ParameterInit[substring-after(@name,':')='";
            string xpath1 = xpath0 + "PageMediaSizeMediaSizeWidth']";
            {
                // Hundredths of an inch become microns. Example: 400 gives inchtomm(400) = 1016,
                // times 100 = 101600.
                long iw = inchtomm(nLabelWidth) * 100;
                long ih = inchtomm(nLabelLength) * 100;


                // A parameter is replaced only if the ticket already has one; if it is missing,
                // nothing is added for that dimension.
                XElement element0 = XMLtree.XPathSelectElement(xpath1, ns);
                if (element0 != null)
                {
                    // The old element is removed and a new one is appended at the end of the root,
                    // so its position in the document changes.
                    element0.Remove();
                    // The new name and value use the psk and xsd prefixes as text, so those
                    // prefixes must already be declared on the loaded ticket's root for the values
                    // to resolve.
                    XMLtree.Add(new XElement(psfNsElement.GetName("ParameterInit"),
                    new XAttribute("name", "psk:PageMediaSizeMediaSizeWidth"),
                    new XElement(psfNsElement.GetName("Value"), new XAttribute(xsi.GetName("type"), "xsd:int"), Convert.ToString(iw))));
                }
                // The height parameter is replaced the same way, using the value computed from
                // nLabelLength.
                string xpath2 = xpath0 + "PageMediaSizeMediaSizeHeight']";
                XElement element1 = XMLtree.XPathSelectElement(xpath2, ns);
                if (element1 != null)
                {
                    element1.Remove();
                    XMLtree.Add(new XElement(psfNsElement.GetName("ParameterInit"),
                    new XAttribute("name", "psk:PageMediaSizeMediaSizeHeight"),
                    new XElement(psfNsElement.GetName("Value"), new XAttribute(xsi.GetName("type"), "xsd:int"), Convert.ToString(ih))));
                }
                // The tree is written back even when neither parameter was found, so the ticket is
                // rewritten on every call.
                using (Stream writeStream = displayedPrintTicket.GetWriteStream())
                {
                    XMLtree.Save(writeStream);
                }
            }
        }
    }
}
