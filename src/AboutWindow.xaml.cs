/*
 * Shows the program's name and version; the printer lines bind to the preferences window, which
 * is set as the DataContext.
 */
using System.Reflection;
using System.Windows;

namespace Dorvefen.Printing.LLCFEPrinterExtension
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            AssemblyName name = typeof(AboutWindow).Assembly.GetName();
            ProductText.Text = name.Name + " " + name.Version;
        }
    }
}
