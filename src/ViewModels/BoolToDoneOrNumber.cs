/*
 * Shows a check mark for true and otherwise its own step label. The private constructor limits
 * instances to the four shared ones for steps 1–4, and ConvertBack is unsupported.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Fennefen.Gui.ViewModels;

public sealed class BoolToDoneOrNumber : IValueConverter
{
	public static readonly BoolToDoneOrNumber Step1 = new("1");
	public static readonly BoolToDoneOrNumber Step2 = new("2");
	public static readonly BoolToDoneOrNumber Step3 = new("3");
	public static readonly BoolToDoneOrNumber Step4 = new("4");
	private readonly string _pendingLabel;
	private BoolToDoneOrNumber(string pendingLabel) => _pendingLabel = pendingLabel;

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		bool done = value is bool b && b;
		return done ? "✓" : _pendingLabel;
	}
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
