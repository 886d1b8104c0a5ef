/*
 * An overlay that covers the preferences window while a print ticket operation runs. It is hidden
 * until StartAsyncOperation shows it, and hides again when the operation completes, then passes
 * the operation's result on through its own Completed event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dorvefen.Printing.LLCFEPrinterExtension.Types;

namespace Dorvefen.Printing.LLCFEPrinterExtension
{
    public class ValidationModalDialog : UserControl
    {
        public event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;

        public ValidationModalDialog()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255));
            Content = new TextBlock
            {
                Text = "Checking the print settings...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        public void StartAsyncOperation(IPrintSchemaAsyncOperation operation)
        {
            Visibility = Visibility.Visible;
            operation.Completed += Operation_Completed;
            operation.Start();
        }

        /// <summary>
        /// The operation may complete on another thread, so hiding goes through the dispatcher.
        /// </summary>
        private void Operation_Completed(object sender, PrintSchemaAsyncOperationEventArgs e)
        {
            ((IPrintSchemaAsyncOperation)sender).Completed -= Operation_Completed;
            Dispatcher.Invoke(new Action(() =>
            {
                Visibility = Visibility.Collapsed;
            }));
            if (Completed != null)
                Completed(this, e);
        }
    }
}
