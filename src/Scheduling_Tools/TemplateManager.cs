/*
 * Reads deployment templates stored as a JSON object keyed by template ID, and falls back to
 * parsing the built-in default JSON when the stored text is not valid JSON. Parse is the one place
 * the JSON becomes a dictionary, so lookup, listing and save-time validation all follow the same
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MECM_Tools_V4_Plugin.Common;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools
{
    public class TemplateManager
    {
        public static string GetTemplatesJson()
        {
            return MainTabView.GetSetting<string>("DeploymentTemplates", PluginDefaults.GetDefault("DeploymentTemplates"));
        }

        public static Dictionary<string, PluginDefaults.DeploymentTemplateSetting> GetAllTemplates()
        {
            // Only a JsonException from the stored text is caught here, and the defaults are then
            // parsed instead. An exception raised while parsing the default JSON itself is not
            // caught.
            try
            {
                return Parse(GetTemplatesJson());
            }
            catch (JsonException)
            {
                return Parse(PluginDefaults.GetDefault("DeploymentTemplates"));
            }
        }

        public static PluginDefaults.DeploymentTemplateSetting GetTemplateById(string id)
        {
            // The lookup ignores case because Parse builds the dictionary with OrdinalIgnoreCase.
            // An unknown id, or one whose entry had a blank Template, gives null. A null id
            // throws, as Dictionary.TryGetValue does.
            return GetAllTemplates().TryGetValue(id, out var template) ? template : null;
        }

        public static Dictionary<string, PluginDefaults.DeploymentTemplateSetting> Parse(string json)
        {
            // Example: {"a":{Template "x"}, "b":null, "c":{Template " "}} yields only "a". A JSON
            // null yields an empty dictionary. Keys that differ only by case make ToDictionary
            // throw.
            return (JsonSerializer.Deserialize<Dictionary<string, PluginDefaults.DeploymentTemplateSetting>>(
                    json,
                    PluginDefaults.TemplateJsonOptions) ?? new Dictionary<string, PluginDefaults.DeploymentTemplateSetting>())
                .Where(t => t.Value is not null && !string.IsNullOrWhiteSpace(t.Value.Template))
                .ToDictionary(t => t.Key, t => t.Value, StringComparer.OrdinalIgnoreCase);
        }

        public static bool SaveTemplatesJson(string json)
        {
            // The parsed result is thrown away and the call only validates. Bad JSON throws before
            // anything is saved, but the raw text is stored, so entries that Parse filters out are
            // still kept.
            Parse(json);
            return MainTabView.SaveSettings(("DeploymentTemplates", json));
        }
    }
}
