/*
 * Shows one server in the list: its flag image, its name and a colour-coded ping, with a selection
 * bar whose width marks the chosen server.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for ServerItems_UserControl.xaml
    /// </summary>
    public partial class ServerItems_UserControl : UserControl
    {
        private bool isSelected;
        public ServerItems_UserControl()
        {
            InitializeComponent();
        }

        public ServerItems_UserControl(string name, string uri, object t=null)
        {

            InitializeComponent();

            var ib = new ImageBrush(new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute)));
            ib.Stretch = Stretch.UniformToFill;
            imgbox.Fill = ib;
            ctrname.Text = name;

            // The same tag object goes on the grid, the name text and the control, so a handler
            // can read it from whichever of them raised the event.
            grid.Tag = t;
            ctrname.Tag = t;
            Tag = t;
        }

        public void setPing(long x)
        {
            pingtxt.Text = x+"ms";
            // Below 80 ms is green, 80 to 179 is yellow, and 180 or more is orange-red; for
            // example, 120 gives yellow.
            pingtxt.Foreground = x < 80 ? System.Windows.Media.Brushes.Green : 
                x < 180? System.Windows.Media.Brushes.Yellow: System.Windows.Media.Brushes.OrangeRed;
            pingtxt.Visibility = Visibility.Visible;
        }

        public void ToggleSelect(bool b)
        {
            isSelected = b;
            if (isSelected == true)
            {
                ctrname.FontWeight = FontWeights.Bold;
                // Width 250 shows the selection bar and 0 hides it.
                this.GridSelector_Clone.Width = 250;
            }
            else
            {
                ctrname.FontWeight = FontWeights.Normal;
                this.GridSelector_Clone.Width = 0;
            }
        }
    }
}
