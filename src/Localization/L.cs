using System.Globalization;
using System.Resources;

namespace Fennefen.Gui.Localization;

/// <summary>Строки интерфейса (RU/EN) из ресурсов; явный выбор языка меняет <see cref="CultureInfo.CurrentUICulture"/>.</summary>
public static class L
{
    private static readonly ResourceManager Rm = new("Fennefen.Gui.Localization.Strings", typeof(L).Assembly);

    public static string T(string key) =>
        Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>Явный код <c>en</c> / <c>ru</c> → культура UI по умолчанию и текущего потока; иное значение ничего не меняет.</summary>
    public static void ApplyLanguage(string languageCode)
    {
        try
        {
            var culture = languageCode switch
            {
                "en" => CultureInfo.GetCultureInfo("en"),
                "ru" => CultureInfo.GetCultureInfo("ru"),
                _ => null
            };
            if (culture is null)
                return;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch
        {
            // ignore
        }
    }
}
