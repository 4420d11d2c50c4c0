/*
 * Shows a dialog with a title and a message, which closes on a mouse press on its OK button.
 */
using System.Windows;
using System.Windows.Input;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for msgbox.xaml
    /// </summary>
    public partial class MsgBox : Window
    {
        public MsgBox(string title, string msg)
        {
            InitializeComponent();
            // A caller can override this in an object initializer, as Program does with
            // CenterScreen.
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            titleBlk.Text = title;
            message.Text = msg;
        }

        private void OkBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
