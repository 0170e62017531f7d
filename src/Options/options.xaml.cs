/*
 * Options page that shows deployment templates, collection folder and limiting-collection IDs, and
 * search types, and saves each group on its own. Values are read each time the control raises
 * Loaded, using the shared settings with plugin defaults as fallback. Each save button writes only
 * its group and reports success or failure as a notification instead of letting the exception
 * escape.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MECM_Tools_V4_Plugin.Common;
using MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools;
using STCM.Core.Resources.Services;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Options;

public partial class MECMOptions : UserControl
{
    public MECMOptions()
    {
        InitializeComponent();
        // Reading happens on Loaded rather than in the constructor; WPF can raise Loaded more than
        // once, so unsaved edits in the boxes are overwritten by stored values each time it fires.
        Loaded += MECMOptions_Loaded;
    }

    private void MECMOptions_Loaded(object sender, RoutedEventArgs e)
    {
        LoadSettings();
    }

    private void LoadSettings()
    {
        // One try covers every field, so a failure partway leaves the later boxes unfilled and
        // shows a single message.
        try
        {
            TemplatesJson.Text = TemplateManager.GetTemplatesJson();

            // Load collection settings
            ComputerParentFolderID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings,"ComputerParentFolderID").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.ComputerParentFolderID));
            ComputerLimitingCollectionID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings,"ComputerLimitingCollectionID").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.ComputerLimitingCollectionID));
            UserParentFolderID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings,"UserParentFolderID").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.UserParentFolderID));
            UserLimitingCollectionID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings,"UserLimitingCollectionID").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.UserLimitingCollectionID));

            // Load search types
            SearchTypesJson.Text = SearchTypeManager.GetSearchTypesJson();
        }
        catch (Exception ex)
        {
            NotificationService.Notifications.Raise($"Failed to load settings: {ex.Message}");
        }
    }

    private void SaveSearchTypesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SearchTypeManager.SaveSearchTypesJson(SearchTypesJson.Text);
            NotificationService.Notifications.Raise("Search types saved successfully!");
        }
        catch (System.Text.Json.JsonException jsonEx)
        {
            // Malformed JSON gets its own message; this more specific catch has to come before the
            // general Exception handler.
            NotificationService.Notifications.Raise($"Invalid search type JSON: {jsonEx.Message}");
        }
        catch (Exception ex)
        {
            NotificationService.Notifications.Raise($"Failed to save search types: {ex.Message}");
        }
    }

    private void SaveCollectionSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // All four values are set before a single Save call, so if any Set throws, Save is
            // skipped.
            MainTabView.SettingsService.Set<string>(MainTabView.Settings,"ComputerParentFolderID", ComputerParentFolderID.Text);
            MainTabView.SettingsService.Set<string>(MainTabView.Settings,"ComputerLimitingCollectionID", ComputerLimitingCollectionID.Text);
            MainTabView.SettingsService.Set<string>(MainTabView.Settings,"UserParentFolderID", UserParentFolderID.Text);
            MainTabView.SettingsService.Set<string>(MainTabView.Settings,"UserLimitingCollectionID", UserLimitingCollectionID.Text);
            MainTabView.SettingsService.Save(MainTabView.Settings);
            NotificationService.Notifications.Raise("Collection settings saved successfully!");
        }
        catch (Exception ex)
        {
            NotificationService.Notifications.Raise($"Failed to save collection settings: {ex.Message}");
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SaveTemplatesJson parses the text before storing it, so invalid JSON lands in the
            // JsonException handler below and the stored templates are left as they were.
            TemplateManager.SaveTemplatesJson(TemplatesJson.Text);
            NotificationService.Notifications.Raise("Templates saved successfully!");
        }
        catch (System.Text.Json.JsonException jsonEx)
        {
            NotificationService.Notifications.Raise($"Invalid template JSON: {jsonEx.Message}");
        }
        catch (Exception ex)
        {
            NotificationService.Notifications.Raise($"Failed to save templates: {ex.Message}");
        }
    }
}
