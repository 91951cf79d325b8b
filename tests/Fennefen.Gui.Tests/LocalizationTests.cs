/*
 * Checks that the English and Russian resource files hold the same keys and that every key the C#
 * and AXAML sources use exists in the English file. It also checks that L.T and L.F resolve their
 * text by CurrentUICulture. RepoRoot walks up from the test output folder to the folder holding
 * fennefen.sln, and ResxKeys reads each data name with a regular expression.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Fennefen.Gui.Localization;

namespace Fennefen.Gui.Tests;

public class LocalizationTests
{
    // Files that stay out of the build (README): their keys do not count.
    private static readonly string[] Repeats =
    {
        "Program.2.cs", "App.axaml.cs", "DaemonClient.2.cs", "FriendlyErrors.2.cs",
        "DriverInstaller.2.cs", "Colors.axaml.cs",
    };

    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "fennefen.sln")))
            dir = dir.Parent;
        // If no parent holds fennefen.sln, dir is null here and the call throws.
        return dir!.FullName;
    }

    private static HashSet<string> ResxKeys(string file) =>
        Regex.Matches(File.ReadAllText(Path.Combine(RepoRoot(), "src", "Localization", file)), "<data name=\"([^\"]+)\"")
            .Select(m => m.Groups[1].Value).ToHashSet();

    [Fact]
    public void StringSets_HoldEveryKeyTheCodeUses_InBothLanguages()
    {
        var en = ResxKeys("Strings.resx");
        Assert.Equal(en.Order(), ResxKeys("Strings.ru.resx").Order());

        // Keys are "Area_Name" literals in C# and {loc:Tr Key} in XAML.
        var used = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(RepoRoot(), "src"), "*.*", SearchOption.AllDirectories))
        {
            if (Repeats.Contains(Path.GetFileName(file)) || file.Contains("/obj/") || file.Contains("/bin/")) continue;
            var text = File.ReadAllText(file);
            // The C# pattern needs an uppercase letter, then a lowercase one, before the
            // underscore. So "Tray_Quit" counts, but "BUSY" and "bad_request" do not. Files with
            // other extensions are skipped.
            var pattern = file.EndsWith(".cs") ? "\"([A-Z][a-z][A-Za-z]*_[A-Za-z0-9_]+)\""
                : file.EndsWith(".axaml") ? @"\{loc:Tr\s+([^}\s]+)\s*\}" : null;
            if (pattern is null) continue;
            used.UnionWith(Regex.Matches(text, pattern).Select(m => m.Groups[1].Value));
        }
        Assert.Empty(used.Except(en));

        var saved = CultureInfo.CurrentUICulture;
        try
        {
            // A missing key comes back as the key itself. The saved culture is restored in finally
            // even if an assertion fails.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ru");
            Assert.Equal("Выход", L.T("Tray_Quit"));
            Assert.Contains("7", L.F("Group_NDevices", 7));
            Assert.Equal("No_Such_Key", L.T("No_Such_Key"));
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en");
            Assert.Equal("Quit", L.T("Tray_Quit"));
        }
        finally { CultureInfo.CurrentUICulture = saved; }
    }
}
