/*
 * Reads, validates and stores search-type definitions kept as one JSON string in the plugin
 * settings. Reads fall back to the default JSON when the stored value is null or not valid JSON,
 * and Parse drops entries lacking a name or definition.
 */
using System.Text.Json;
using static MECM_Tools_V4_Plugin.Common.PluginDefaults;
using static MECM_Tools_V4_Plugin.Views.MainTabView;

namespace MECM_Tools_V4_Plugin.Common;

public static class SearchTypeManager
{
    public static string GetSearchTypesJson()
    {
        return SettingsService.Get<string>(Settings, "SearchTypes").Value ?? GetDefault("SearchTypes");
    }

    public static Dictionary<string, SearchTypeSetting> GetAllSearchTypes()
    {
        try
        {
            return Parse(GetSearchTypesJson());
        }
        catch (JsonException)
        {
            return Parse(GetDefault("SearchTypes"));
        }
    }

    public static Dictionary<string, SearchTypeSetting> Parse(string json)
    {
        // A JSON null yields an empty map; keys differing only in case make ToDictionary throw
        // ArgumentException, which GetAllSearchTypes does not catch.
        return
            (
                JsonSerializer.Deserialize<Dictionary<string, SearchTypeSetting>>(json, TemplateJsonOptions) ?? []
            )
            .Where(static setting => setting.Value is not null &&
                                    !string.IsNullOrWhiteSpace(setting.Value.Name) &&
                                    !string.IsNullOrWhiteSpace(setting.Value.Definition))
            .ToDictionary
            (
                static setting => setting.Key,
                static setting => setting.Value,
                StringComparer.OrdinalIgnoreCase
            );
    }

    public static void SaveSearchTypesJson(string json)
    {
        // The result is discarded, so that malformed JSON throws before anything is set or saved.
        Parse(json);
        SettingsService.Set(Settings, "SearchTypes", json);
        SettingsService.Save(Settings);
    }
}
