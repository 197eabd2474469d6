/*
 * Covers the settings host's two callbacks and the round trip of SearchPreferences through
 * settings.ini. Each preference test starts from its own empty data folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public sealed class SettingsTests
{
    [Fact]
    public void OkHandsTheChosenEngineToAccept()
    {
        // Nullable, so "accept never called" stays distinguishable from either engine.
        ImageSearchEngine? accepted = null;
        bool cancelled = false;
        using (SettingsSearchHost host = new SettingsSearchHost(ImageSearchEngine.Google, engine => accepted = engine, () => cancelled = true))
        {
            host.Show();
            ComboBox engines = (ComboBox)TestSupport.Field(host, "engineBox");
            // The combo holds display strings, and its first selection reflects the engine passed
            // to the constructor.
            Assert.Equal("Google", engines.SelectedItem);
            engines.SelectedItem = "Яндекс";
            // Clicking through AcceptButton goes the same way as pressing Enter in the dialog.
            host.AcceptButton.PerformClick();
            Assert.Equal(ImageSearchEngine.Yandex, accepted);
            Assert.False(cancelled);
        }
    }

    [Fact]
    public void CancelRunsOnlyTheCancelCallback()
    {
        ImageSearchEngine? accepted = null;
        bool cancelled = false;
        using (SettingsSearchHost host = new SettingsSearchHost(ImageSearchEngine.Yandex, engine => accepted = engine, () => cancelled = true))
        {
            host.Show();
            host.CancelButton.PerformClick();
            Assert.True(cancelled);
            Assert.Null(accepted);
        }
    }

    [Fact]
    public void LoadGivesBackWhatSaveWroteAndYandexWithoutAFile()
    {
        TestSupport.UseNewDataFolder();
        // With no settings file in the fresh folder, Load falls back to Yandex.
        Assert.Equal(ImageSearchEngine.Yandex, SearchPreferences.Load());
        SearchPreferences.Save(ImageSearchEngine.Google);
        Assert.Equal(ImageSearchEngine.Google, SearchPreferences.Load());
        SearchPreferences.Save(ImageSearchEngine.Yandex);
        Assert.Equal(ImageSearchEngine.Yandex, SearchPreferences.Load());
    }

    [Fact]
    public void LoadMatchesGoogleWithoutCaseOrSpacesAndTakesAnythingElseForYandex()
    {
        // The path Load reads from is the data folder, then EurekaSearch, then settings.ini.
        string settings = Path.Combine(TestSupport.UseNewDataFolder(), "EurekaSearch", "settings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        // Leading and trailing spaces, mixed case and a trailing CRLF still read as Google.
        File.WriteAllText(settings, "  gOOgle \r\n");
        Assert.Equal(ImageSearchEngine.Google, SearchPreferences.Load());
        // Any other word, such as "Bing", falls back to Yandex instead of failing.
        File.WriteAllText(settings, "Bing");
        Assert.Equal(ImageSearchEngine.Yandex, SearchPreferences.Load());
    }
}
