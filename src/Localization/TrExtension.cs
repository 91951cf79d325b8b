using System;
using Avalonia.Markup.Xaml;

namespace Fennefen.Gui.Localization;

/// <summary>Перевод строки в XAML по ключу из .resx (нейтральный язык = en).</summary>
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; }

    public TrExtension(string key) =>
        Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        L.T(Key);
}
