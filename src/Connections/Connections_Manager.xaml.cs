/*
 * Lets the user enter a server name and then connect or disconnect. Pressing Enter in the box and
 * clicking the Connect button both follow the same Connect path. On load the box is focused and
 * filled with the stored server name.
 */
using static STCM.Core.Resources.Services.NotificationService;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MECM_Tools_V4_Plugin.Common;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Connections
{
    public partial class Connections_Manager : UserControl
    {
        public static TabItem CurrentTabItem { get; set; }
        
        public Connections_Manager()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            MECM_ConnectServer.Focus();
            MECM_ConnectServer.Text = MainTabView.GetSetting<string>("MECMServer", PluginDefaults.GetDefault("MECMServer"));
        }

        void Connect()
        {
            // The name is saved before the connection is tried, so it is kept whatever the result.
            // MECMServer is set before MECM_Connect_Background, which takes no arguments, is
            // called.
            MainTabView.SaveSettings(("MECMServer", MECM_ConnectServer.Text));
            Notifications.Raise("Checking connection status.", AlertLevel.Info);
            MECM_Tools_Class.MECMServer = MECM_ConnectServer.Text;
            MECM_Tools_Class.MECM_Connect_Background();
        }

        private void MECM_ConnectServer_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The check runs when a key is released, so holding Enter down connects only once.
            if (e.Key == Key.Enter)
            {
                Connect();
            }
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            MECM_Tools_Class.MECM_Disconnect();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }
    }
}
