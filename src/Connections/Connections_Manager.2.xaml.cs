/*
 * Lets the user type a server name, stores it in the shared settings, and starts or ends a
 * connection through MECM_Tools_Class. On load, the box is filled from the saved value or the
 * plugin default. Pressing Enter and clicking the button both go through Connect, which saves the
 * name before connecting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MECM_Tools_V4_Plugin.Common;
using STCM.Core.Resources.Services;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Connections;

/// <summary>
/// Interaction logic for Connections_Manager.xaml
/// </summary>
public partial class Connections_Manager : UserControl
{
    #region Variables
    public static TabItem? CurrentTabItem { get; set; }
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    public Connections_Manager()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        MECM_ConnectServer.Focus();

        // Only a null saved value falls back to the default, because ?? does not replace an empty
        // string.
        MECM_ConnectServer.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings,"MECMServer").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.MECMServer));
    }

    private void Connect()
    {
        MainTabView.SettingsService.Set<string>(MainTabView.Settings,"MECMServer", MECM_ConnectServer.Text);
        MainTabView.SettingsService.Save(MainTabView.Settings);

        NotificationService.Notifications.Raise("Checking connection status.");

        // The server is put on the static class before the connect call, because that call takes
        // no argument and reads what was set here.
        MECM_Tools_Class.MECMServer = MECM_ConnectServer.Text;
        MECM_Tools_Class.MECM_Connect_Background();
    }

    private void MECM_ConnectServer_PreviewKeyUp(object sender, KeyEventArgs e)
    {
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
