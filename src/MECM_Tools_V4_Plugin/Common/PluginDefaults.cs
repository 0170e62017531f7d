/*
 * The built-in values that each setting falls back to while none is stored, and the entry types
 * and JSON options that the template and search type managers parse the stored JSON with.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MECM_Tools_V4_Plugin.Common;

public static class PluginDefaults
{
    /// <summary>
    /// Property names in the stored template and search type JSON match whatever their case, so an
    /// entry written with "name" and "template" still fills Name and Template.
    /// </summary>
    public static JsonSerializerOptions TemplateJsonOptions { get; } = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    // Keyed by the ids that Add Schedule builds: product type without spaces, action and purpose.
    // Combinations that have no entry here, such as ApplicationUninstallAvailable, have no
    // template, and Add Schedule warns of them.
    private const string DeploymentTemplates = """
        {
          "ApplicationInstallAvailable": {
            "Name": "App - Install Available",
            "Template": "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Available"
          },
          "ApplicationInstallRequired": {
            "Name": "App - Install Required",
            "Template": "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Install -DeployPurpose Required"
          },
          "ApplicationUninstallRequired": {
            "Name": "App - Uninstall",
            "Template": "New-CMApplicationDeployment -Name '{ProductName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -TimeBaseOn {TimeBase} -DeadlineDateTime '{DeadlineDate} {DeadlineTime}' -CollectionName '{CollectionName}' -DeployAction Uninstall -DeployPurpose Required"
          },
          "PackageInstallAvailable": {
            "Name": "Package - Standard Program",
            "Template": "New-CMPackageDeployment -StandardProgram -PackageName '{ProductName}' -ProgramName '{ProgramName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -UseUtcForAvailableSchedule {TimeBase} -Schedule (New-CMSchedule -Start (Get-Date '{DeadlineDate} {DeadlineTime}') -Nonrecurring) -CollectionName '{CollectionName}' -DeployPurpose {DeployPurpose} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally"
          },
          "PackageInstallRequired": {
            "Name": "Package - Standard Program",
            "Template": "New-CMPackageDeployment -StandardProgram -PackageName '{ProductName}' -ProgramName '{ProgramName}' -AvailableDateTime '{AvailableDate} {AvailableTime}' -UseUtcForAvailableSchedule {TimeBase} -Schedule (New-CMSchedule -Start (Get-Date '{DeadlineDate} {DeadlineTime}') -Nonrecurring) -CollectionName '{CollectionName}' -DeployPurpose {DeployPurpose} -RerunBehavior AlwaysRerunProgram -FastNetworkOption DownloadContentFromDistributionPointAndRunLocally -SlowNetworkOption DownloadContentFromDistributionPointAndLocally"
          },
          "TaskSequenceInstallAvailable": {
            "Name": "Task Sequence - Available",
            "Template": "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Available -UseUtcForAvailableSchedule '{TimeBase}'"
          },
          "TaskSequenceInstallRequired": {
            "Name": "Task Sequence - Required",
            "Template": "New-CMTaskSequenceDeployment -TaskSequenceName '{ProductName}' -CollectionName '{CollectionName}' -AvailableDateTime (Get-Date '{AvailableDate} {AvailableTime}') -DeadlineDateTime (Get-Date '{DeadlineDate} {DeadlineTime}') -DeployPurpose Required -UseUtcForAvailableSchedule '{TimeBase}'"
          }
        }
        """;

    /// <summary>
    /// The fallback for each setting key that has no stored value. The server and the folder and
    /// collection IDs start empty, SearchTypes starts as an empty JSON object, so there are no
    /// search types until some are saved, and DeploymentTemplates starts as the seven templates
    /// above. Both package entries carry the same Name and command, which takes its purpose from a
    /// {DeployPurpose} placeholder instead of a fixed -DeployPurpose value.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["MECMServer"] = "",
        ["ComputerParentFolderID"] = "",
        ["ComputerLimitingCollectionID"] = "",
        ["UserParentFolderID"] = "",
        ["UserLimitingCollectionID"] = "",
        ["SearchTypes"] = "{}",
        ["DeploymentTemplates"] = DeploymentTemplates
    };

    /// <summary>
    /// Callers pass it as the second argument of GetSetting, as in
    /// GetSetting&lt;string&gt;("MECMServer", GetDefault("MECMServer")), so the built-in value is
    /// used only while the settings file has no entry for the key.
    /// </summary>
    public static string GetDefault(string key)
    {
        // The indexer throws KeyNotFoundException for any key outside the seven above, so a new
        // setting needs an entry in Defaults before its default can be asked for.
        return Defaults[key];
    }

    /// <summary>
    /// One value of the DeploymentTemplates JSON object, whose key is the deployment id. Both
    /// properties are null when the JSON leaves them out.
    /// </summary>
    public class DeploymentTemplateSetting
    {
        /// <summary>
        /// The label of the template. Two templates may share one, as the two package entries do.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// A PowerShell command line with placeholders in braces, such as {ProductName} and
        /// {CollectionName}.
        /// </summary>
        public string Template { get; set; }
    }

    /// <summary>
    /// One value of the SearchTypes JSON object, parsed with TemplateJsonOptions like the
    /// templates.
    /// </summary>
    public class SearchTypeSetting
    {
        public string Name { get; set; }
        /// <summary>
        /// The tests give a WMI class name here, such as SMS_R_User, and expect an entry without
        /// one to be dropped when the JSON is parsed.
        /// </summary>
        public string Definition { get; set; }
    }
}
