/*
 * A button that shows a picture beside its caption; the picture is given as a relative path such
 * as Images\p8000.png, and the caption is the button's Content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dorvefen.Printing.LLCFEPrinterExtension.ImageButton
{
    public class DynamicImageButton : Button
    {
        private string iconImageUri;
        private object caption;

        public string IconImageUri
        {
            get { return iconImageUri; }
            set
            {
                iconImageUri = value;
                if (caption == null)
                    caption = Content;
                StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new Image { Source = new BitmapImage(new Uri(value, UriKind.Relative)), Width = 32, Height = 32 });
                panel.Children.Add(new TextBlock { Text = Convert.ToString(caption), VerticalAlignment = VerticalAlignment.Center });
                Content = panel;
            }
        }
    }
}
