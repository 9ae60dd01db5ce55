/*
 * Checks that the UI settings and app-exclusion stores read back what was saved, normalize input,
 * and fall back instead of failing when files are bad or missing. Stores built without a directory
 * share the default data folder. The others each get a fresh folder, so earlier writes cannot leak
 * in.
 */
using ElbeZo.Windows.Services;
using Xunit;

namespace ElbeZo.Windows.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Each call makes a new empty folder, named by a GUID, under the shared test root.
    /// </summary>
    private static string NewDirectory() => Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void UiSettings_AreReadBackByANewStore()
    {
        var store = new UiSettingsStore();
        // The read-back expects "en" and "ru-msk-1", so padding and letter case are normalized on
        // save or on load.
        store.SaveLanguage("EN ");
        store.SaveServerSelection(" ru-msk-1 ", true);
        store.SaveRussianSitesDirect(true);

        var reloaded = new UiSettingsStore();

        Assert.Equal("en", reloaded.LoadLanguage());
        Assert.Equal(("ru-msk-1", true), reloaded.LoadServerSelection());
        Assert.True(reloaded.LoadRussianSitesDirect());
        Assert.True(File.Exists(AppPaths.UiSettingsPath));
    }

    [Fact]
    public void UiSettings_FallBackToTheRecoveryAndThenTheLegacyFile()
    {
        var recovery = NewDirectory();
        // The unparsable main file must be skipped for the recovery file, which wins over the
        // legacy file; an empty folder gives "ru".
        File.WriteAllText(Path.Combine(recovery, "ui-settings-v2.json"), "{ not json");
        File.WriteAllText(Path.Combine(recovery, "ui-settings-recovery.json"), """{"Language":"en"}""");
        File.WriteAllText(Path.Combine(recovery, "ui-settings.json"), """{"Language":"ru"}""");
        var legacy = NewDirectory();
        File.WriteAllText(Path.Combine(legacy, "ui-settings.json"), """{"Language":"en","RussianSitesDirect":true}""");

        Assert.Equal("en", new UiSettingsStore(recovery).LoadLanguage());
        Assert.True(new UiSettingsStore(legacy).LoadRussianSitesDirect());
        Assert.Equal("ru", new UiSettingsStore(NewDirectory()).LoadLanguage());
    }

    [Fact]
    public void AppExclusions_AreKeptAndGiveTheEngineDistinctPaths()
    {
        new BypassStore().Save(
        [
            new BypassApplication { DisplayName = "Browser", ProcessPath = @"C:\Apps\browser.exe" },
            new BypassApplication { DisplayName = "Browser again", ProcessPath = @"C:\APPS\BROWSER.EXE" },
            new BypassApplication { DisplayName = "Blank", ProcessPath = " " }
        ]);

        Assert.Equal(3, new BypassStore().Load().Count);
        // Load keeps all three entries, but the engine list drops the blank path and the case-only
        // duplicate, keeping the first spelling.
        Assert.Equal([@"C:\Apps\browser.exe"], new BypassStore().LoadProcessPaths());
    }

    [Fact]
    public void AppExclusions_AreEmptyWhenTheFileIsUnreadable()
    {
        var directory = NewDirectory();
        File.WriteAllText(Path.Combine(directory, "bypass-apps.json"), "[{ broken");

        Assert.Empty(new BypassStore(directory).Load());
        Assert.Empty(new BypassStore(NewDirectory()).LoadProcessPaths());
    }
}
