/*
 * Checks the settings file and the template and search type managers that read it. Each test
 * points SettingsPath at a file in a new temporary folder, so every test starts with nothing
 * stored and sees only what it saves itself.
 */
using System;
using System.IO;
using System.Text.Json;
using MECM_Tools_V4_Plugin.Common;
using MECM_Tools_V4_Plugin.Views;
using MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools;
using Xunit;

// The settings file and the connection are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MECM_Tools_V4_Plugin.Tests;

public class SettingsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public SettingsTests()
    {
        // The file isn't created here, so reads before the first save return the defaults.
        MainTabView.SettingsPath = Path.Combine(folder, "settings.json");
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SavedSettingIsReadBackFromTheSettingsFile()
    {
        // With no settings file yet, the default passed in, here the empty server name, comes
        // back.
        Assert.Equal("", MainTabView.GetSetting<string>("MECMServer", PluginDefaults.GetDefault("MECMServer")));

        // Two keys saved in one call both end up in the file.
        Assert.True(MainTabView.SaveSettings(("MECMServer", "site01"), ("UserLimitingCollectionID", "PS100020")));

        Assert.Equal("site01", MainTabView.GetSetting<string>("MECMServer", ""));
        Assert.Equal("PS100020", MainTabView.GetSetting<string>("UserLimitingCollectionID", ""));
        Assert.Contains("site01", File.ReadAllText(MainTabView.SettingsPath));
    }

    [Fact]
    public void DefaultTemplatesAnswerEachDeploymentThatHasOne()
    {
        var expected = new (string Id, string Name)[]
        {
            ("ApplicationInstallAvailable", "App - Install Available"),
            ("ApplicationInstallRequired", "App - Install Required"),
            ("ApplicationUninstallRequired", "App - Uninstall"),
            ("PackageInstallAvailable", "Package - Standard Program"),
            ("PackageInstallRequired", "Package - Standard Program"),
            ("TaskSequenceInstallAvailable", "Task Sequence - Available"),
            ("TaskSequenceInstallRequired", "Task Sequence - Required")
        };

        foreach (var (id, name) in expected)
        {
            Assert.Equal(name, TemplateManager.GetTemplateById(id)?.Name);
            // Ids are looked up whatever their case, so the lowercase form finds the same
            // template.
            Assert.Equal(name, TemplateManager.GetTemplateById(id.ToLowerInvariant())?.Name);
        }
        Assert.Contains("-DeployAction Uninstall", TemplateManager.GetTemplateById("ApplicationUninstallRequired").Template);
        // No default template exists for an available uninstall, so the lookup returns null.
        Assert.Null(TemplateManager.GetTemplateById("ApplicationUninstallAvailable"));
    }

    [Fact]
    public void MalformedStoredTemplatesFallBackToTheDefaults()
    {
        // The broken text is stored as it stands, since SaveSettings doesn't check it, so the
        // fallback must happen on read.
        MainTabView.SaveSettings(("DeploymentTemplates", "{ not json"));

        // All seven default templates come back in place of the unreadable stored value.
        Assert.Equal(7, TemplateManager.GetAllTemplates().Count);
        Assert.Equal("App - Install Required", TemplateManager.GetTemplateById("ApplicationInstallRequired").Name);
    }

    [Fact]
    public void SaveTemplatesJsonStoresOnlyJsonThatParses()
    {
        // The Blank entry has a template of only a space.
        const string templates = """{"ApplicationInstallAvailable": {"Name": "Mine", "Template": "Deploy '{ProductName}'"}, "Blank": {"Name": "B", "Template": " "}}""";

        Assert.True(TemplateManager.SaveTemplatesJson(templates));
        Assert.Equal(templates, TemplateManager.GetTemplatesJson());
        Assert.Equal("Mine", TemplateManager.GetTemplateById("applicationinstallavailable").Name);
        // A template that is only whitespace is not returned.
        Assert.Null(TemplateManager.GetTemplateById("Blank"));
        // Saved templates replace the defaults as a whole instead of merging with them, so an id
        // that isn't in the saved JSON has no template.
        Assert.Null(TemplateManager.GetTemplateById("ApplicationInstallRequired"));

        // JSON that doesn't parse throws, and the stored text stays as it was.
        Assert.ThrowsAny<JsonException>(() => TemplateManager.SaveTemplatesJson("[1,"));
        Assert.Equal(templates, TemplateManager.GetTemplatesJson());
    }

    [Fact]
    public void SearchTypesKeepOnlyCompleteEntriesFromJsonThatParses()
    {
        var parsed = SearchTypeManager.Parse("""{"Users": {"Name": "User", "Definition": "SMS_R_User"}, "NoDefinition": {"Name": "X"}, "Empty": null}""");
        Assert.Equal("SMS_R_User", Assert.Single(parsed).Value.Definition);
        // Lookup in the parsed result ignores the case of the key.
        Assert.True(parsed.ContainsKey("USERS"));

        MainTabView.SaveSettings(("SearchTypes", "{ broken"));
        // Unlike the templates, unreadable search types fall back to an empty set, which is also
        // the default.
        Assert.Empty(SearchTypeManager.GetAllSearchTypes());

        Assert.ThrowsAny<JsonException>(() => SearchTypeManager.SaveSearchTypesJson("{\"A\": {"));
        // The failed save leaves the broken text saved before it in place.
        Assert.Equal("{ broken", SearchTypeManager.GetSearchTypesJson());
    }
}
