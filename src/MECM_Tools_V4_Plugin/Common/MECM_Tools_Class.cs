/*
 * Holds the plugin's one connection to the site server: the Connections screen opens and closes
 * it, and every list refresh queries it. The connection is made on a background thread so that the
 * screen stays responsive while the server answers, and the result is raised as a notification.
 */
using System.ComponentModel;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using static STCM.Core.Resources.Services.NotificationService;

namespace MECM_Tools_V4_Plugin.Common;

public static class MECM_Tools_Class
{
    public static string MECMServer { get; set; }

    public static WqlConnectionManager MECMConnection { get; private set; }

    public static void MECM_Connect_Background()
    {
        // The name is taken now, so a later change to MECMServer doesn't alter this attempt.
        string server = MECMServer;
        var worker = new BackgroundWorker();
        worker.DoWork += (sender, e) =>
        {
            var connection = new WqlConnectionManager();
            connection.Connect(server);
            e.Result = connection;
        };
        worker.RunWorkerCompleted += (sender, e) =>
        {
            // A failed attempt leaves no connection, not the one to the server connected before.
            if (e.Error != null)
            {
                MECMConnection = null;
                Notifications.Raise($"Could not connect to {server}: {e.Error.Message}", AlertLevel.Warning);
                return;
            }

            MECMConnection = (WqlConnectionManager)e.Result;
            Notifications.Raise($"Connected to {server}.", AlertLevel.Info);
        };
        worker.RunWorkerAsync();
    }

    public static bool isMECM_Connected()
    {
        return MECMConnection != null;
    }

    public static void MECM_Disconnect()
    {
        MECMConnection = null;
        Notifications.Raise("Disconnected from the site server.", AlertLevel.Info);
    }
}
