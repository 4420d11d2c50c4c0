/*
 * Runs the login form: it prefills the saved panel credentials, checks for internet, and validates
 * them against the portal. Only on "success" does it swap the form for a frame showing the
 * dashboard.
 */
using System.Windows;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // A successful ValidateLogin stores panel_user, as the tests check.
            emailBox.Text = VPN_App.Properties.Settings.Default.panel_user;
            passBox.Password = VPN_App.Properties.Settings.Default.panel_pass;
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!OVPNConnection.InternetCheck())
            {
                new MsgBox("Error!", "No internet connection") { Owner = this }.ShowDialog();
                return;
            }
            string r = OVPNConnection.ValidateLogin(emailBox.Text, passBox.Password);
            // Any other result is the message to show, such as the portal's "Wrong email or
            // password".
            if (r != "success")
            {
                new MsgBox("Login failed", r) { Owner = this }.ShowDialog();
                return;
            }
            loginForm.Visibility = Visibility.Collapsed;
            frame.Visibility = Visibility.Visible;
            // Dashboard_Page reads Program.userinfo in its constructor, so it is created only
            // after a successful login.
            frame.Navigate(new Dashboard_Page());
        }
    }
}
