/*
 * Lets the user edit and keep deployment command templates, collection folder and limiting IDs,
 * and a list of named search types, all held as strings in the shared MainTabView settings. When
 * the control loads, LoadSettings fills each text box from settings and then has LoadSearchTypes
 * rebuild the bound list from a JSON array. Search-type edits through the list box and the add and
 * remove buttons change only the in-memory collection until the save-search-types button
 * serializes it. Each save button writes its own group of keys, saves the settings and reports
 * success or the exception message through notifications.
 */
using MECM_Tools_V4_Plugin.Common;
using STCM.Mso.V4;
using STCM.Core;
using STCM.Core.Resources.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Options
{
    public partial class MECMOptions : UserControl
    {
        /// <summary>
        /// Working copy of the search types, bound to the list box, so adds, removals and
        /// replacements appear without rebinding; nothing here is persisted until
        /// SaveSearchTypesButton_Click runs.
        /// </summary>
        private readonly ObservableCollection<PluginDefaults.SearchTypeSetting> configuredSearchTypes = new();

        public MECMOptions()
        {
            InitializeComponent();
            // Bound once here; LoadSearchTypes clears and refills this same instance rather than
            // assigning a new one, which keeps the binding valid.
            SearchTypeListBox.ItemsSource = configuredSearchTypes;
            // Loading waits for the Loaded event; WPF can raise Loaded again when the control is
            // re-attached, and each time unsaved search-type edits are discarded by the reload.
            Loaded += MECMOptions_Loaded;
        }

        private void MECMOptions_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                // The ?? fallback applies only when the stored value is null, so a template saved
                // as an empty string loads as empty; these fallback commands match the ones in
                // TemplateManager.GetAllTemplates and must be kept identical.
                Template_AppInstallAvailable.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppInstallAvailable").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Available";
                Template_AppInstallRequired.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppInstallRequired").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Required";
                Template_AppUninstall.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppUninstall").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Uninstall -DeployPurpose Required";
                Template_PackageStandard.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplatePackageStandard").Value ?? "New-CMPackageDeployment -StandardProgram -PackageName '{ProductName}' -ProgramName '{ProgramName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -UseUtcForAvailableSchedule {TimeBase} -Schedule (New-CMSchedule -Start (Get-Date '{DeadlineDate} {DeadlineTime}') -Nonrecurring) -CollectionName '{CollectionName}' -DeployPurpose {DeployPurpose} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally";
                Template_TaskSequenceAvailable.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateTaskSequenceAvailable").Value ?? "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Available -UseUtcForAvailableSchedule '{TimeBase}'";
                Template_TaskSequenceRequired.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateTaskSequenceRequired").Value ?? "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Required -UseUtcForAvailableSchedule '{TimeBase}'";
                // The four collection IDs have no built-in value and start empty.
                ComputerParentFolderID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "ComputerParentFolderID").Value ?? "";
                ComputerLimitingCollectionID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "ComputerLimitingCollectionID").Value ?? "";
                UserParentFolderID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "UserParentFolderID").Value ?? "";
                UserLimitingCollectionID.Text = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "UserLimitingCollectionID").Value ?? "";
                // Runs inside the same try, so a failure in any earlier line skips loading search
                // types, and a non-JSON exception from LoadSearchTypes is reported as a settings
                // load failure.
                LoadSearchTypes();
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Failed to load settings: {ex.Message}");
            }
        }

        private void LoadSearchTypes()
        {
            // Cleared first so a repeated Loaded event does not append a second copy of every
            // entry.
            configuredSearchTypes.Clear();

            // A null stored value falls back to the default JSON in PluginDefaults.SearchTypes; a
            // stored "[]" is kept and yields an empty list.
            var serializedSearchTypes = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "SearchTypes").Value ?? PluginDefaults.SearchTypes;
            try
            {
                // A JSON literal null becomes an empty array; entries with a blank name or
                // definition are dropped, so [{"Name":"A","Definition":" "}] adds nothing.
                var searchTypes = JsonSerializer.Deserialize<PluginDefaults.SearchTypeSetting[]>(serializedSearchTypes) ?? Array.Empty<PluginDefaults.SearchTypeSetting>();
                foreach (var searchType in searchTypes.Where(searchType =>
                    !string.IsNullOrWhiteSpace(searchType.Name) &&
                    !string.IsNullOrWhiteSpace(searchType.Definition)))
                {
                    configuredSearchTypes.Add(searchType);
                }
            }
            catch (JsonException)
            {
                // Malformed stored JSON is replaced wholesale by the defaults, without the
                // blank-entry filter; the collection is still empty here because deserialization
                // fails before any add.
                foreach (var searchType in JsonSerializer.Deserialize<PluginDefaults.SearchTypeSetting[]>(PluginDefaults.SearchTypes) ?? Array.Empty<PluginDefaults.SearchTypeSetting>())
                {
                    configuredSearchTypes.Add(searchType);
                }
            }
        }

        /// <summary>
        /// Serves as both add and update: with a list entry selected, that entry is replaced; with
        /// none selected, a new entry is appended.
        /// </summary>
        private void AddSearchTypeButton_Click(object sender, RoutedEventArgs e)
        {
            var name = SearchTypeName.Text.Trim();
            var definition = SearchTypeDefinition.Text.Trim();
            // Captured before anything changes, because the duplicate check and the replacement
            // both depend on which entry is being edited.
            var selectedIndex = SearchTypeListBox.SelectedIndex;

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(definition))
            {
                NotificationService.Notifications.Raise("Search type name and definition are required.");
                return;
            }

            // Names compare case-insensitively and the selected entry is skipped, so renaming a
            // selected "Foo" to "foo" is allowed, while adding "foo" with no selection (index -1)
            // is rejected when "Foo" exists.
            var duplicate = configuredSearchTypes.Where((_, index) => index != selectedIndex).Any(searchType =>
                string.Equals(searchType.Name, name, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
            {
                NotificationService.Notifications.Raise("A search type with that name already exists.");
                return;
            }

            // A new object replaces the selected entry instead of mutating it, so the collection
            // raises a replace notification and the list box refreshes.
            var searchType = new PluginDefaults.SearchTypeSetting(name, definition);
            if (selectedIndex >= 0)
            {
                configuredSearchTypes[selectedIndex] = searchType;
            }
            else
            {
                configuredSearchTypes.Add(searchType);
            }

            // Resetting the selection returns the form to add mode; the explicit clears matter
            // when nothing was selected, since setting -1 again raises no SelectionChanged.
            SearchTypeListBox.SelectedIndex = -1;
            SearchTypeName.Clear();
            SearchTypeDefinition.Clear();
        }

        /// <summary>
        /// Copies the selected entry into the edit boxes so the add button can update it; a cleared
        /// selection empties the boxes.
        /// </summary>
        private void SearchTypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchTypeListBox.SelectedItem is not PluginDefaults.SearchTypeSetting searchType)
            {
                SearchTypeName.Clear();
                SearchTypeDefinition.Clear();
                return;
            }

            SearchTypeName.Text = searchType.Name;
            SearchTypeDefinition.Text = searchType.Definition;
        }

        /// <summary>
        /// Does nothing without a selection; the removal stays in memory until the search types are
        /// saved.
        /// </summary>
        private void RemoveSearchTypeButton_Click(object sender, RoutedEventArgs e)
        {
            if (SearchTypeListBox.SelectedItem is not PluginDefaults.SearchTypeSetting searchType)
            {
                return;
            }

            configuredSearchTypes.Remove(searchType);
        }

        private void SaveSearchTypesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The whole collection is written in list order and replaces the stored value;
                // saving an empty list stores "[]", which later loads as no search types rather
                // than the defaults.
                var serializedSearchTypes = JsonSerializer.Serialize(configuredSearchTypes);

                MainTabView.SettingsService.Set(MainTabView.Settings, "SearchTypes", serializedSearchTypes);
                MainTabView.SettingsService.Save(MainTabView.Settings);
                NotificationService.Notifications.Raise("Search types saved successfully!");
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Failed to save search types: {ex.Message}");
            }
        }

        /// <summary>
        /// The four IDs are stored exactly as typed, without trimming or validation.
        /// </summary>
        private void SaveCollectionSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainTabView.SettingsService.Set(MainTabView.Settings, "ComputerParentFolderID", ComputerParentFolderID.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "ComputerLimitingCollectionID", ComputerLimitingCollectionID.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "UserParentFolderID", UserParentFolderID.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "UserLimitingCollectionID", UserLimitingCollectionID.Text);

                MainTabView.SettingsService.Save(MainTabView.Settings);
                NotificationService.Notifications.Raise("Collection settings saved successfully!");
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Failed to save collection settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes all six template keys from their text boxes, then saves once; TemplateManager
        /// reads these same keys.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppInstallAvailable", Template_AppInstallAvailable.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppInstallRequired", Template_AppInstallRequired.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppUninstall", Template_AppUninstall.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplatePackageStandard", Template_PackageStandard.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateTaskSequenceAvailable", Template_TaskSequenceAvailable.Text);
                MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateTaskSequenceRequired", Template_TaskSequenceRequired.Text);

                MainTabView.SettingsService.Save(MainTabView.Settings);
                NotificationService.Notifications.Raise("Templates saved successfully!");
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Failed to save templates: {ex.Message}");
            }
        }
    }
}
