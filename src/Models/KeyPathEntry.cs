/*
 * Holds a labelled path plus an inherited flag; every value is fixed after object initialization.
 */
namespace Fennefen.Gui.Models;

public sealed class KeyPathEntry
{
    private readonly bool _isInherited;

    public string Label { get; init; } = "";
    public string Path { get; init; } = "";
    public bool IsInherited { get => _isInherited; init => _isInherited = value; }
}
