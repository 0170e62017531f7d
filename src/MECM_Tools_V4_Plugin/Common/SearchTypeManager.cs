/*
 * Turns the saved search type JSON into a case-insensitive map of complete entries, falling back
 * to built-in defaults when it is not valid JSON, and checks that new JSON parses before storing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MECM_Tools_V4_Plugin.Views;

namespace MECM_Tools_V4_Plugin.Common;

public static class SearchTypeManager
{
    public static string GetSearchTypesJson()
    {
        return MainTabView.GetSetting<string>(
            "SearchTypes",
            PluginDefaults.GetDefault("SearchTypes"));
    }

    public static Dictionary<string, PluginDefaults.SearchTypeSetting> GetAllSearchTypes()
    {
        try
        {
            return Parse(GetSearchTypesJson());
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so if the defaults are also invalid, this second parse
            // throws to the caller.
            return Parse(PluginDefaults.GetDefault("SearchTypes"));
        }
    }

    public static Dictionary<string, PluginDefaults.SearchTypeSetting> Parse(string json)
    {
        return (JsonSerializer.Deserialize<Dictionary<string, PluginDefaults.SearchTypeSetting>>(
                    json,
                    PluginDefaults.TemplateJsonOptions) ??
                new Dictionary<string, PluginDefaults.SearchTypeSetting>())
            .Where(static s => s.Value is not null
                               && !string.IsNullOrWhiteSpace(s.Value.Name)
                               && !string.IsNullOrWhiteSpace(s.Value.Definition))
            .ToDictionary(
                static s => s.Key,
                static s => s.Value,
                StringComparer.OrdinalIgnoreCase);
    }

    public static bool SaveSearchTypesJson(string json)
    {
        // The result is discarded, so invalid JSON throws and nothing is saved; otherwise the raw
        // text, incomplete entries included, is stored.
        Parse(json);
        return MainTabView.SaveSettings(
            ("SearchTypes", json));
    }
}
