using Avalonia;
using Avalonia.Styling;

namespace Fennefen.Gui.Services;

/// <summary>
/// The light / dark / auto theme choice: kept in config.ini ([gui] theme) and
/// applied as the application's RequestedThemeVariant ("auto" follows the system).
/// </summary>
public sealed class ThemeManager
{
    private readonly ConfigManager _config;

    public ThemeManager(ConfigManager config)
    {
        _config = config;
    }

    /// <summary>"auto", "light" or "dark". Setting it saves the config and applies the theme.</summary>
    public string Preference
    {
        get => _config.Model.ThemePreference;
        set
        {
            _config.Model.ThemePreference = value;
            try { _config.Save(); }
            catch (Exception ex) { Logger.LogException("Save theme", ex); }
            Apply();
        }
    }

    public void Apply()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = Preference switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
