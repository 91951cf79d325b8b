namespace Fennefen.Gui.Services;

/// <summary>
/// A daemon reply with <c>ok = false</c>: the error code, its message and any
/// other string fields the reply carried (see DaemonApi.EnsureOk).
/// </summary>
public sealed class DaemonException : Exception
{
    public string Code { get; }
    public Dictionary<string, string> Details { get; } = new();

    public DaemonException(string code, string message) : base(message)
    {
        Code = code;
    }
}

/// <summary>
/// The user declined the elevation prompt (Win32 error 1223) of an elevated start.
/// </summary>
public sealed class ElevationDeclinedException : Exception
{
    public ElevationDeclinedException() : base("The elevation prompt was declined.") { }
}
