/*
 * Presents the six deployment command templates as DeploymentTemplate objects with fixed Ids,
 * reading each from the shared settings under the same keys and built-in fallback text as the
 * options page. GetAllTemplates builds a fresh list on every call, so edits to the returned
 * objects take effect only when passed to SaveAllTemplates. SaveAllTemplates maps each Id back to
 * its settings key and saves once at the end, while GetTemplateById rebuilds the whole list and
 * matches Id case-insensitively.
 */
using System.Collections.Generic;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools
{
    /// <summary>
    /// Id is the key that GetTemplateById and SaveAllTemplates match on; Template holds command
    /// text with {Name} placeholders such as {ProductName} and {CollectionName}.
    /// </summary>
    public class DeploymentTemplate
    {
        public string? Id { get; set; }
        public string? TemplateName { get; set; }
        public string? ProductType { get; set; }
        public string? Template { get; set; }
    }

    /// <summary>
    /// Holds no state; every call reads from or writes to MainTabView.Settings directly.
    /// </summary>
    public class TemplateManager
    {
        public static List<DeploymentTemplate> GetAllTemplates()
        {
            // Entries are added in a fixed order: three application templates, one package
            // template, then two task sequence templates.
            var templates = new List<DeploymentTemplate>();
            
            // Each settings key is the Id prefixed with "Template", matching the keys used in
            // SaveAllTemplates and on the options page.
            templates.Add(new DeploymentTemplate
            {
                Id = "AppInstallAvailable",
                TemplateName = "App - Install Available",
                ProductType = "Application",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppInstallAvailable").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Available"
            });

            templates.Add(new DeploymentTemplate
            {
                Id = "AppInstallRequired",
                TemplateName = "App - Install Required",
                ProductType = "Application",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppInstallRequired").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Required"
            });

            templates.Add(new DeploymentTemplate
            {
                Id = "AppUninstall",
                TemplateName = "App - Uninstall",
                ProductType = "Application",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateAppUninstall").Value ?? "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Uninstall -DeployPurpose Required"
            });

            // Unlike the application templates, this command also uses the {ProgramName} and
            // {DeployPurpose} placeholders.
            templates.Add(new DeploymentTemplate
            {
                Id = "PackageStandard",
                TemplateName = "Package - Standard Program",
                ProductType = "Package",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplatePackageStandard").Value ?? "New-CMPackageDeployment -StandardProgram -PackageName '{ProductName}' -ProgramName '{ProgramName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -UseUtcForAvailableSchedule {TimeBase} -Schedule (New-CMSchedule -Start (Get-Date '{DeadlineDate} {DeadlineTime}') -Nonrecurring) -CollectionName '{CollectionName}' -DeployPurpose {DeployPurpose} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally"
            });

            templates.Add(new DeploymentTemplate
            {
                Id = "TaskSequenceAvailable",
                TemplateName = "Task Sequence - Available",
                ProductType = "TaskSequence",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateTaskSequenceAvailable").Value ?? "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Available -UseUtcForAvailableSchedule '{TimeBase}'"
            });

            templates.Add(new DeploymentTemplate
            {
                Id = "TaskSequenceRequired",
                TemplateName = "Task Sequence - Required",
                ProductType = "TaskSequence",
                Template = MainTabView.SettingsService.Get<string>(MainTabView.Settings, "TemplateTaskSequenceRequired").Value ?? "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Required -UseUtcForAvailableSchedule '{TimeBase}'"
            });

            // A new list with new objects on each call, so callers cannot change the stored
            // templates by editing them.
            return templates;
        }

        public static DeploymentTemplate? GetTemplateById(string id)
        {
            var templates = GetAllTemplates();
            // Find returns the first match or null; entries with a null Id are skipped, and a null
            // id argument matches nothing, giving null.
            return templates.Find(t => t.Id != null && t.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase));
        }

        public static void SaveAllTemplates(List<DeploymentTemplate> templates)
        {
            foreach (var template in templates)
            {
                // The switch matches Ids exactly and case-sensitively, unlike GetTemplateById; an
                // entry whose Id is null or not listed is skipped without error.
                switch (template.Id)
                {
                    case "AppInstallAvailable":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppInstallAvailable", template.Template);
                        break;
                    case "AppInstallRequired":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppInstallRequired", template.Template);
                        break;
                    case "AppUninstall":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateAppUninstall", template.Template);
                        break;
                    case "PackageStandard":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplatePackageStandard", template.Template);
                        break;
                    case "TaskSequenceAvailable":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateTaskSequenceAvailable", template.Template);
                        break;
                    case "TaskSequenceRequired":
                        MainTabView.SettingsService.Set(MainTabView.Settings, "TemplateTaskSequenceRequired", template.Template);
                        break;
                }
            }
            // Saved once after all keys are set, and still called when the list is empty.
            MainTabView.SettingsService.Save(MainTabView.Settings);
        }
    }
}
