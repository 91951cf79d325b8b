/*
 * Checks that ConfigManager merges a per-user and a system INI file, keeps what it does not model
 * through a save, and imports servers from another file; it also checks how DaemonClient reads the
 * daemon mode key. TempConfigDirs redirects APPDATA and PROGRAMDATA to a temporary root for its
 * lifetime. Each test writes its INI files to UserConfig and SystemConfig before
 * ConfigManager.Load reads them. Dispose puts the old variables back and deletes the root.
 */
using Fennefen.Gui.Services;

namespace Fennefen.Gui.Tests;

/// <summary>Points APPDATA / PROGRAMDATA at a fresh temp folder, so ConfigManager reads and writes there.</summary>
public sealed class TempConfigDirs : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("fennefen-test-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the variables as they were
    /// before the redirect. A null written back on Dispose removes the variable again.
    /// </summary>
    private readonly string? _appData = Environment.GetEnvironmentVariable("APPDATA");
    private readonly string? _programData = Environment.GetEnvironmentVariable("PROGRAMDATA");

    public TempConfigDirs()
    {
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "user"));
        Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(Root, "system"));
    }

    public string UserConfig => Path.Combine(Root, "user", "fennefen", "config.ini");
    public string SystemConfig => Path.Combine(Root, "system", "fennefen", "config.ini");

    public static void Write(string path, string text)
    {
        // Creates the whole parent chain, such as Root/user/fennefen for UserConfig, before the
        // file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APPDATA", _appData);
        Environment.SetEnvironmentVariable("PROGRAMDATA", _programData);
        // A failed delete is swallowed, so a leftover folder does not fail the test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

public class ConfigTests
{
    [Fact]
    public void LoadSaveLoad_KeepsServersHiddenSystemServersAndForeignSections()
    {
        using var dirs = new TempConfigDirs();
        TempConfigDirs.Write(dirs.SystemConfig,
            "[server.office]\nhost = 127.0.0.1\n[server.lab]\nhost = 127.0.0.1\n[lockdown]\nlocked_keys = server.lab.disabled\n");
        TempConfigDirs.Write(dirs.UserConfig,
            "[server.home]\nhost = localhost\nport = 3240\npubkey = abc\nauto_reconnect = 0\n" +
            "reconnect_interval_ms = 5000\npubkey_file = home.pub\n" +
            "[server.spare]\nhost = 127.0.0.1\nport = 3250\ndisabled = 1\n" +
            "[server.office]\ndisabled = 1\n[server.lab]\ndisabled = 1\n" +
            "[gui]\ntheme = dark\nminimize_to_tray = 0\n[plugins]\n; kept as written\nfoo = bar\n");

        var first = new ConfigManager();
        first.Load();
        // The administrator locked lab's hide switch, so the user's override is dropped.
        Assert.Equal(new[] { "office", "spare" }, first.Model.HiddenServers.Order());
        // The second manager loads again after Save, so every assertion below checks what Save
        // wrote.
        first.Save();

        var second = new ConfigManager();
        second.Load();
        // Only home is listed: spare is hidden, and office and lab come from the system file.
        var home = Assert.Single(second.Model.Servers);
        Assert.Equal(("home", "localhost", 3240, "abc", false, 5000, "home.pub"),
            (home.Name, home.Host, home.Port, home.Pubkey, home.AutoReconnect, home.ReconnectIntervalMs, home.PubkeyFile));
        Assert.Equal(new[] { "office", "spare" }, second.Model.HiddenServers.Order());
        Assert.Equal("dark", second.Model.ThemePreference);
        Assert.False(second.Model.MinimizeToTray);
        var text = File.ReadAllText(dirs.UserConfig);
        // Line endings are normalised first so the check holds with either newline style. The
        // unknown section keeps its comment line and key order.
        Assert.Contains("[plugins]\n; kept as written\nfoo = bar", text.Replace("\r\n", "\n"));
        // The hidden server keeps its own settings.
        Assert.Contains("[server.spare]\ndisabled = 1\nhost = 127.0.0.1\nport = 3250", text.Replace("\r\n", "\n"));
        // The lockdown section locks lab's hide switch, so HideIfSystemServer refuses to hide it
        // and returns false.
        Assert.True(second.IsHideLocked("lab"));
        Assert.False(second.HideIfSystemServer("lab"));
    }

    [Fact]
    public void ImportFromFile_AddsSkipsOrOverwrites()
    {
        using var dirs = new TempConfigDirs();
        TempConfigDirs.Write(dirs.UserConfig, "[server.home]\nhost = localhost\n");
        var import = Path.Combine(dirs.Root, "import.ini");
        // The C# literal puts doubled backslashes into the file, C:\\keys\\me.key, and the model
        // ends up with single ones, so the import undoes that escaping.
        TempConfigDirs.Write(import,
            "[identity]\nclient_key_file = C:\\\\keys\\\\me.key\n[server.home]\nhost = 127.0.0.2\n[server.lab]\nhost = 127.0.0.3\n");

        var cfg = new ConfigManager();
        cfg.Load();
        // Without overwrite, a name already present is skipped and keeps its host, localhost,
        // while new names are added.
        var result = cfg.ImportFromFile(import);
        Assert.Equal(new[] { "lab" }, result.Added);
        Assert.Equal(new[] { "home" }, result.Skipped);
        Assert.Equal("localhost", cfg.Model.FindServer("home")!.Host);
        Assert.True(result.ClientKeyFileImported);
        Assert.Equal(@"C:\keys\me.key", cfg.Model.ClientKeyFile);

        // With overwrite, both names count as updated and home takes the imported host. The
        // key-file flag is false this time, though the file still carries client_key_file.
        var again = cfg.ImportFromFile(import, overwrite: true);
        Assert.Equal(new[] { "home", "lab" }, again.Updated);
        Assert.Equal("127.0.0.2", cfg.Model.FindServer("home")!.Host);
        Assert.False(again.ClientKeyFileImported);
    }

    [Fact]
    public void ParseIsServiceMode_ReadsOnlyTheDaemonModeKey()
    {
        // Only the [daemon] section counts, and the value Service matches after its ';' comment is
        // cut. A '#' line is skipped, so in the third case the later mode = user decides.
        Assert.True(DaemonClient.ParseIsServiceMode(new[] { "[daemon]", "mode = Service ; set by installer" }));
        Assert.False(DaemonClient.ParseIsServiceMode(new[] { "[gui]", "mode = service" }));
        Assert.False(DaemonClient.ParseIsServiceMode(new[] { "[daemon]", "# mode = service", "mode = user" }));
    }
}
