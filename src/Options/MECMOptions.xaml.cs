/*
 * Shows the plugin settings in editable text boxes and writes them back through three save
 * buttons, each of which saves only its own group. The boxes are filled from the template and
 * search type managers and from the settings store, with built-in defaults. Each save handler
 * reports success only when its save call returns true. It returns with no message on false, and
 * it reports JSON errors apart from other failures.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MECM_Tools_V4_Plugin.Common;
using static STCM.Core.Resources.Services.NotificationService;
using MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Options
{
    public partial class MECMOptions : UserControl
    {
        public MECMOptions()
        {
            InitializeComponent();
            // Settings are read each time the control raises Loaded. Adding the control to a
            // visual tree again therefore reloads the stored values and drops any unsaved edits.
            Loaded += MECMOptions_Loaded;
        }

        private void MECMOptions_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            // A single try covers all six boxes. If one read fails, the boxes after it keep their
            // previous text, and only one notification is raised.
            try
            {
                TemplatesJson.Text = TemplateManager.GetTemplatesJson();
                ComputerParentFolderID.Text = MainTabView.GetSetting<string>("ComputerParentFolderID", PluginDefaults.GetDefault("ComputerParentFolderID"));
                ComputerLimitingCollectionID.Text = MainTabView.GetSetting<string>("ComputerLimitingCollectionID", PluginDefaults.GetDefault("ComputerLimitingCollectionID"));
                UserParentFolderID.Text = MainTabView.GetSetting<string>("UserParentFolderID", PluginDefaults.GetDefault("UserParentFolderID"));
                UserLimitingCollectionID.Text = MainTabView.GetSetting<string>("UserLimitingCollectionID", PluginDefaults.GetDefault("UserLimitingCollectionID"));
                SearchTypesJson.Text = SearchTypeManager.GetSearchTypesJson();
            }
            catch (Exception ex)
            {
                Notifications.Raise($"Failed to load settings: {ex.Message}");
            }
        }

        private void SaveSearchTypesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false result ends the handler silently. The JsonException catch must come
                // before the general one so that invalid JSON gets its own message.
                if (!SearchTypeManager.SaveSearchTypesJson(SearchTypesJson.Text))
                {
                    return;
                }

                Notifications.Raise("Search types saved successfully!");
            }
            catch (JsonException ex)
            {
                Notifications.Raise($"Invalid search type JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                Notifications.Raise($"Failed to save search types: {ex.Message}");
            }
        }

        private void SaveCollectionSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All four IDs are saved together, exactly as typed and without any check of their
                // content.
                if (!MainTabView.SaveSettings(
                        ("ComputerParentFolderID", ComputerParentFolderID.Text),
                        ("ComputerLimitingCollectionID", ComputerLimitingCollectionID.Text),
                        ("UserParentFolderID", UserParentFolderID.Text),
                        ("UserLimitingCollectionID", UserLimitingCollectionID.Text)))
                {
                    return;
                }

                Notifications.Raise("Collection settings saved successfully!");
            }
            catch (Exception ex)
            {
                Notifications.Raise($"Failed to save collection settings: {ex.Message}");
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Malformed JSON throws a JsonException from the validating parse before anything
                // is stored, so it reaches the catch below with the parser's message.
                if (!TemplateManager.SaveTemplatesJson(TemplatesJson.Text))
                {
                    return;
                }

                Notifications.Raise("Templates saved successfully!");
            }
            catch (JsonException ex)
            {
                Notifications.Raise($"Invalid template JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                Notifications.Raise($"Failed to save templates: {ex.Message}");
            }
        }
    }
}
