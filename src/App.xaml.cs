/*
 * Starts the printer extension: the printer extension manager hands over each print-preferences
 * request, and each request gets a PrintPreferenceWindow. The program ends when the first window
 * closes.
 */
using System;
using System.Windows;
using Dorvefen.Printing.LLCFEPrinterExtension.Types;

namespace Dorvefen.Printing.LLCFEPrinterExtension
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the program's lifetime so that its events keep arriving.
        /// </summary>
        private PrinterExtensionManager printerExtensionManager;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            printerExtensionManager = new PrinterExtensionManager();
            printerExtensionManager.OnDriverEvent += OnDriverEvent;
            printerExtensionManager.EnableEvents();
        }

        /// <summary>
        /// Requests may arrive on another thread; the window is made on the UI thread.
        /// </summary>
        private void OnDriverEvent(object sender, PrinterExtensionEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                PrintPreferenceWindow window = new PrintPreferenceWindow();
                window.Initialize(e);
                window.Show();
            }));
        }
    }
}
