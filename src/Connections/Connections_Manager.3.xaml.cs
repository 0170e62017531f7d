using MECM_Tools_V4_Plugin.Common;
using STCM.Mso.V4;
using STCM.Core;
using STCM.Core.Resources.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfApp1;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Connections
{
    /// <summary>
    /// Interaction logic for Connections_Manager.xaml
    /// </summary>
    public partial class Connections_Manager : UserControl
    {
        // Create a property to hold the current tab item
        public static TabItem? CurrentTabItem { get; set; }

        public Connections_Manager()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Ensure the textbox has focus when the page loads
            MECM_ConnectServer.Focus();

            // Load saved server value into textbox
            MECM_ConnectServer.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "MECMServer").Value ?? "";
        }

        /// <summary>
        /// The server name is saved before connecting, so it is kept even if the connection then
        /// fails.
        /// </summary>
        private void Connect()
        {
            // Save the server value so other controls can use it
            MainTabView.SettingsService.Set(MainTabView.Settings, "MECMServer", MECM_ConnectServer.Text);
            MainTabView.SettingsService.Save(MainTabView.Settings);

            NotificationService.Notifications.Raise("Checking connection status.");

            // The static server is set before the background connect, which is assumed to read it
            // from there.
            MECM_Tools_Class.MECMServer = MECM_ConnectServer.Text;
            MECM_Tools_Class.MECM_Connect_Background();
        }

        /// <summary>
        /// Enter is handled on key up, so the connect starts as the key is released.
        /// </summary>
        private void MECM_ConnectServer_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // If user hits enter key then
            if (e.Key == Key.Enter)
            {
                Connect();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

    }
}
