/*
 * Stands in for the Windows printer extension API: the manager that hands the program a
 * print-preferences request, the request itself, and the printer queue with its bidi answers.
 * The printer is the sample in the SamplePrinter folder beside the program: queue.txt names the
 * queue, ticket.xml and capabilities.xml are its Print Schema documents, and bidi_response.xml is
 * what the device answers to a bidi query.
 */
using System;
using System.IO;

namespace Dorvefen.Printing.LLCFEPrinterExtension.Types
{
    public class PrinterExtensionManager
    {
        public event EventHandler<PrinterExtensionEventArgs> OnDriverEvent;

        /// <summary>
        /// Raises one preferences request for the sample printer.
        /// </summary>
        public void EnableEvents()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SamplePrinter");
            PrintSchemaTicket ticket = new PrintSchemaTicket(
                File.ReadAllText(Path.Combine(folder, "ticket.xml")),
                File.ReadAllText(Path.Combine(folder, "capabilities.xml")));
            PrinterQueue queue = new PrinterQueue(
                File.ReadAllText(Path.Combine(folder, "queue.txt")).Trim(),
                Path.Combine(folder, "bidi_response.xml"));
            if (OnDriverEvent != null)
                OnDriverEvent(this, new PrinterExtensionEventArgs(queue, ticket));
        }
    }

    public class PrinterExtensionEventArgs : EventArgs
    {
        public PrinterExtensionEventArgs(IPrinterQueue queue, IPrintSchemaTicket ticket)
        {
            Queue = queue;
            Ticket = ticket;
            UserProperties = new PrinterPropertyBag();
            Request = new PrinterExtensionRequest();
            WindowParent = IntPtr.Zero;
        }

        public IPrinterQueue Queue { get; private set; }
        public IPrintSchemaTicket Ticket { get; private set; }
        public IPrinterPropertyBag UserProperties { get; private set; }
        public PrinterExtensionRequest Request { get; private set; }
        public IntPtr WindowParent { get; private set; }
    }

    /// <summary>
    /// Records how the program finished the request.
    /// </summary>
    public class PrinterExtensionRequest
    {
        public bool IsCompleted { get; private set; }
        public string CancelReason { get; private set; }

        public void Cancel(int hr, string logMessage)
        {
            CancelReason = logMessage;
        }

        public void Complete()
        {
            IsCompleted = true;
        }
    }

    public interface IPrinterPropertyBag
    {
    }

    internal class PrinterPropertyBag : IPrinterPropertyBag
    {
    }

    public interface IPrinterQueue
    {
        string Name { get; }
        void SendBidiQuery(string bstrBidiQuery);
        event EventHandler<PrinterQueueEventArgs> OnBidiResponseReceived;
    }

    public class PrinterQueueEventArgs : EventArgs
    {
        public PrinterQueueEventArgs(int statusHResult, string response)
        {
            StatusHResult = statusHResult;
            Response = response;
        }

        public int StatusHResult { get; private set; }
        public string Response { get; private set; }
    }

    public class PrinterQueue : IPrinterQueue
    {
        private readonly string deviceFile;

        public PrinterQueue(string name, string deviceFile)
        {
            Name = name;
            this.deviceFile = deviceFile;
        }

        public string Name { get; private set; }

        public event EventHandler<PrinterQueueEventArgs> OnBidiResponseReceived;

        /// <summary>
        /// The device answers with its whole state, or with HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND)
        /// when it cannot be reached.
        /// </summary>
        public void SendBidiQuery(string bstrBidiQuery)
        {
            PrinterQueueEventArgs args = File.Exists(deviceFile)
                ? new PrinterQueueEventArgs(0, File.ReadAllText(deviceFile))
                : new PrinterQueueEventArgs(unchecked((int)0x80070002), null);
            if (OnBidiResponseReceived != null)
                OnBidiResponseReceived(this, args);
        }
    }
}
