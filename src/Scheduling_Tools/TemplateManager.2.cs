/*
 * Keeps deployment templates as one JSON string in the shared settings, keyed by template ID.
 * Reading parses it, falls back to the default JSON if it is malformed, and drops null or
 * blank-Template entries. ID lookups ignore case. Saving parses first, so invalid JSON throws
 * before anything is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MECM_Tools_V4_Plugin.Common;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools;

#region Template Management

public class TemplateManager
{
    public static string GetTemplatesJson() => MainTabView.SettingsService.Get<string>(MainTabView.Settings,"DeploymentTemplates").Value ?? PluginDefaults.GetDefault(nameof(PluginDefaults.DeploymentTemplates));

    public static Dictionary<string, PluginDefaults.DeploymentTemplateSetting> GetAllTemplates()
    {
        try
        {
            return Parse(GetTemplatesJson());
        }
        catch (JsonException)
        {
            // Only a JsonException triggers the fallback; any other exception propagates to the
            // caller.
            return Parse(PluginDefaults.GetDefault(nameof(PluginDefaults.DeploymentTemplates)));
        }
    }

    public static PluginDefaults.DeploymentTemplateSetting? GetTemplateById(string id)
    {
        return GetAllTemplates().TryGetValue(id, out var template) ? template : null;
    }

    public static Dictionary<string, PluginDefaults.DeploymentTemplateSetting> Parse(string json)
    {
        // A literal JSON null makes Deserialize return null, which becomes an empty dictionary.
        return (JsonSerializer.Deserialize<Dictionary<string, PluginDefaults.DeploymentTemplateSetting>>(json,
                   PluginDefaults.TemplateJsonOptions) ?? new())
               .Where(t => t.Value is not null && !string.IsNullOrWhiteSpace(t.Value.Template))
               .ToDictionary(t => t.Key, t => t.Value!, StringComparer.OrdinalIgnoreCase);
    }

    public static void SaveTemplatesJson(string json)
    {
        // Validate before persisting so a broken template set is never saved.
        Parse(json);
        MainTabView.SettingsService.Set<string>(MainTabView.Settings,"DeploymentTemplates", json);
        MainTabView.SettingsService.Save(MainTabView.Settings);
    }
}
#endregion
