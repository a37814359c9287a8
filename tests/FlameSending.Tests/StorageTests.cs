using System.Text.Json;
using FlameSending.Models;
using FlameSending.Services;
using Xunit;

namespace FlameSending.Tests;

public class StorageTests
{
    static string ConfigFile() => Path.Combine(TestSetup.Folder(), "config.json");

    [Fact]
    public async Task SavedSettingsLoadBack()
    {
        var path = ConfigFile();
        var storage = new SettingsService(path);
        var config = storage.Load();
        Assert.Equal("NEW STORAGE", storage.MigrationState);
        config.Settings.Mode = "Keyboard Input";
        config.Settings.MasterHotkey = "Ctrl+Alt+K";
        var phrase = PhraseLibrary.Create(config.Profiles[0], "Hello");
        phrase.Text = "Hello there";
        Assert.True(PhraseLibrary.AssignKey(config.Profiles[0], phrase, "NumPad1"));
        await storage.SaveAsync(JsonSerializer.Serialize(config, SettingsService.Json));

        var again = new SettingsService(path);
        var loaded = again.Load();
        Assert.Equal("CURRENT", again.MigrationState);
        Assert.Equal("Keyboard Input", loaded.Settings.Mode);
        var shortcut = Assert.Single(loaded.Profiles[0].Shortcuts);
        Assert.Equal("Hello there", shortcut.Text);
        Assert.Same(loaded.Profiles[0].Phrases.Single(), shortcut.Phrase);
    }

    [Fact]
    public void LegacyFileIsMigratedAfterABackup()
    {
        var path = ConfigFile();
        var id = Guid.NewGuid();
        var legacy = $$"""
            {"Version":1,"Settings":{"MasterHotkey":"Ctrl+Alt+F12","Mode":"Instant Paste","Accent":"Flame"},
             "Profiles":[{"Id":"{{Guid.NewGuid()}}","Name":"Work","Shortcuts":[{"Id":"{{id}}","Name":"Greeting","Text":"Good morning","Hotkey":"NumPad1","Uses":4}],
             "RadialLayouts":{"8":["{{id}}",null,null,null,null,null,null,"{{Guid.NewGuid()}}"]} }]}
            """;
        File.WriteAllText(path, legacy);
        var storage = new SettingsService(path);
        var profile = storage.Load().Profiles[0];

        Assert.Equal("MIGRATED", storage.MigrationState);
        Assert.Equal(legacy, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "config.json.before-phrase-library.*.bak"))));
        var phrase = Assert.Single(profile.Phrases);
        Assert.Equal(("Greeting", "Good morning", 4L), (phrase.Title, phrase.Text, phrase.UsageCount));
        Assert.Same(phrase, profile.Shortcuts[0].Phrase);
        Assert.Equal(phrase.Id, profile.RadialLayouts[8][0]);
        Assert.Null(profile.RadialLayouts[8][7]);
        Assert.Contains("\"PhraseLibraryVersion\": 1", File.ReadAllText(path));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"Version":1,"Settings":{"MasterHotkey":"Ctrl+Nothing","Mode":"Instant Paste","Accent":"x"},"Profiles":[{"Name":"P","Shortcuts":[]}]}""")]
    [InlineData("""{"Version":1,"Settings":{"MasterHotkey":"F1","Mode":"Instant Paste","Accent":"x"},"Profiles":[{"Name":"P","Shortcuts":[{"Name":"a","Text":"a","Hotkey":"Ctrl+K"},{"Name":"b","Text":"b","Hotkey":"control+k"}]}]}""")]
    public async Task UnreadableFileIsKeptAndNotOverwritten(string content)
    {
        var path = ConfigFile();
        File.WriteAllText(path, content);
        var storage = new SettingsService(path);
        var config = storage.Load();

        Assert.Equal("PRESERVED AFTER FAILURE", storage.MigrationState);
        Assert.NotNull(storage.Warning);
        Assert.Single(config.Profiles);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "config.corrupt.*.json"));
        await Assert.ThrowsAsync<IOException>(() => storage.SaveAsync("{}"));
        Assert.False(storage.LastSave);
        Assert.Equal(content, File.ReadAllText(path));
    }

    [Fact]
    public void NewConfigurationIsValid()
    {
        var config = new Configuration();
        SettingsService.Validate(config);
        Assert.True(Hotkey.TryParse(config.Settings.MasterHotkey, out _));
    }
}
