/*
 * Provides view-model helpers for the device list: a carrier for a dialog result, a hub group of
 * device cards, and two value converters. DeviceGroup keys an observable device collection by hub
 * number. Its one ungrouped variant sorts last. The converters are singletons exposed through
 * static fields, and neither supports ConvertBack.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;

namespace Fennefen.Gui.ViewModels;

// Carries the result of the "Add Server" sub-dialog back to the main window.
public sealed class AddServerRequestedEventArgs : EventArgs
{
    public ServerModel? ExistingServer { get; set; }
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion never runs inline on the
    /// thread that sets the result.
    /// </summary>
    public TaskCompletionSource<ServerModel?> Completion { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class DeviceGroup
{
    public string Title { get; }
    public string DisplayTitle => IsUngrouped ? L.T("Group_Other") : L.F("Group_Hub", SortKey);
    public bool IsUngrouped { get; }
    public int SortKey { get; }
    public ObservableCollection<DeviceModel> Devices { get; } = new();

    public DeviceGroup(int hub)
    {
        Title = $"Hub {hub}";
        IsUngrouped = false;
        SortKey = hub;
    }

    private DeviceGroup()
    {
        Title = "Other";
        IsUngrouped = true;
        // int.MaxValue places this group after every hub number when groups are ordered by
        // SortKey.
        SortKey = int.MaxValue;
    }
    public static DeviceGroup Ungrouped() => new();
}

public sealed class DeviceCountLabelConverter : IValueConverter
{
    public static readonly DeviceCountLabelConverter Instance = new();
    /// <summary>
    /// The private constructor means Instance is the only converter of this type.
    /// </summary>
    private DeviceCountLabelConverter() { }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-int value yields an empty label. For example, 1 maps to the singular key, and 3
        // is formatted into the plural key.
        if (value is not int n) return "";
        return n == 1 ? L.T("Group_OneDevice") : L.F("Group_NDevices", n);
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// Maps a bound integer to whether it equals a fixed target, used to drive
// radio-style RadioButtons. Converting back is not supported.
public sealed class IntEqualsConverter : IValueConverter
{
    public static readonly IntEqualsConverter Zero  = new(0);
    public static readonly IntEqualsConverter One   = new(1);
    public static readonly IntEqualsConverter Two   = new(2);
    public static readonly IntEqualsConverter Three = new(3);

    private readonly int _target;

    /// <summary>
    /// The private constructor limits targets to the four static instances, 0 through 3.
    /// </summary>
    private IntEqualsConverter(int target)
    {
        _target = target;
    }

    /// <summary>
    /// The pattern needs a boxed int: One gives true for 1 but false for the string "1" or for
    /// null.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int i && i == _target;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
