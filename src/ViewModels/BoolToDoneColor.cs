/*
 * Maps true to one fixed color and false, null or any non-bool to another, one-way only, through
 * the shared Instance.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace Fennefen.Gui.ViewModels;
public sealed class BoolToDoneColor : IValueConverter
{
	public static readonly BoolToDoneColor Instance = new();
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		bool done = value is bool b && b;
		return done ? Color.Parse("#10B981") : Color.Parse("#6366F1");
	}
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
