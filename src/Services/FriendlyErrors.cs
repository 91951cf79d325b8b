/*
 * Turns daemon error codes, connect-failure tokens and UI exceptions into localized text through
 * L.T and L.F. The Exception overload sends a DaemonException to the code-based Map. For the
 * no_server case, that Map uses MapLastError when the details carry a last_error. Most results get
 * a "context: " prefix, but the uppercase codes and wire_error are returned bare.
 */
using System;
using System.Collections.Generic;
using Fennefen.Gui.Localization;

namespace Fennefen.Gui.Services;

public static class FriendlyErrors
{
    // Known last_error tokens get a specific string; anything else falls back
    // to a generic "could not connect" phrase carrying the raw value.
    public static string MapLastError(string raw)
    {
        switch (raw)
        {
            // An empty token maps to an empty string rather than to the generic fallback.
            case "": return "";
            case "connect_refused":           return L.T("Err_ConnectRefused");
            case "connect_timeout":           return L.T("Err_ConnectTimeout");
            case "connect_unreachable":       return L.T("Err_ConnectUnreachable");
            case "connect_other":             return L.T("Err_ConnectOther");
            case "handshake_io":              return L.T("Err_HandshakeIo");
            case "handshake_rejected":        return L.T("Err_HandshakeRejected");
            case "handshake_bad_server":      return L.T("Err_HandshakeBadServer");
            case "key_not_assigned":          return L.T("Err_KeyNotAssigned");
            case "ip_not_allowed":            return L.T("Err_IpNotAllowed");
            case "handshake_other":           return L.T("Err_HandshakeOther");
            case "no_pubkey":                 return L.T("Err_NoPubkey");
            case "no_identity":               return L.T("Err_NoIdentity");
            case "key_load":                  return L.T("Err_KeyLoad");
            // Example: "tls_reset" gives the Err_ConnectFailed text formatted with "tls_reset".
            default:                          return L.F("Err_ConnectFailed", raw);
        }
    }

    public static string Map(string code, string? wireMessage = null, string? context = null,
        IReadOnlyDictionary<string, string>? details = null)
    {
        // context ("Attach device") goes before the message.
        string p = string.IsNullOrEmpty(context) ? "" : context + ": ";
        switch (code)
        {
            // Uses the last connect failure and the server state from the
            // details when present.
            case "no_server":
            {
                // Missing details or missing keys are treated as empty strings.
                string lastErr = details != null && details.TryGetValue("last_error", out var le) ? le : "";
                string state = details != null && details.TryGetValue("server_state", out var ss) ? ss : "";
                // A recorded last_error wins over the state. Example: details {last_error:
                // "connect_timeout", server_state: "connecting"} with context "Attach device" give
                // "Attach device: " plus the Err_ConnectTimeout text.
                if (!string.IsNullOrEmpty(lastErr)) return p + MapLastError(lastErr);
                if (state == "connecting") return p + L.T("Err_Connecting");
                // An empty server_state is handled like disconnected; any other state value falls
                // through to Err_DaemonNoServer.
                if (state == "disconnected" || state == "") return p + L.T("Err_NotConnectedYet");
                return p + L.T("Err_DaemonNoServer");
            }
            case "unknown_server": return p + L.T("Err_UnknownServer");
            case "server_not_connected": return p + L.T("Err_ServerNotConnected");
            case "bad_request":
                // Only this exact, case-sensitive substring of the wire message selects the more
                // specific text.
                if (wireMessage != null && wireMessage.Contains("specify the 'server'"))
                    return p + L.T("Err_MustSpecifyServer");
                return p + L.T("Err_BadRequest");
            case "unknown_busid":        return p + L.T("Err_UnknownBusid");
            case "unknown_cmd":          return p + L.T("Err_UnknownCmd");
            case "thread_create_failed": return p + L.T("Err_ThreadCreate");
            case "slot_full":            return p + L.T("Err_SlotFull");
            case "server":               return p + L.T("Err_Server");
            // These codes are mapped without the context prefix.
            case "ALREADY_ATTACHED": return L.T("Err_AlreadyAttached");
            case "BUSY":             return L.T("Err_Busy");
            case "NOT_FOUND":        return L.T("Err_NotFound");
            case "ACCESS_DENIED":    return L.T("Err_AccessDenied");
            case "PORT_NOT_CONNECTED": return L.T("Err_PortNotConnected");
            case "wire_error":       return L.T("Err_WireError");
            default:
                // An unknown code prefers the daemon's own message, then the raw code, then the
                // generic Err_Unknown text.
                if (!string.IsNullOrEmpty(wireMessage)) return p + wireMessage;
                if (!string.IsNullOrEmpty(code)) return p + code;
                return p + L.T("Err_Unknown");
        }
    }

    /// <summary>
    /// Passes the exception's Code, Message and Details, so the message serves as the wire-message
    /// fallback for unmapped codes.
    /// </summary>
    public static string Map(DaemonException ex, string? context = null) =>
        Map(ex.Code, ex.Message, context, ex.Details);

    // Central mapping for exceptions thrown by the UI: a daemon rejection is
    // translated by its code; UAC cancel gets its own message; anything else
    // falls back to the raw exception message with a context prefix.
    public static string Map(Exception ex, string? context = null)
    {
        if (ex is DaemonException de) return Map(de, context);
        string p = string.IsNullOrEmpty(context) ? "" : context + ": ";
        if (ex is ElevationDeclinedException) return p + L.T("Err_ElevationDeclined");
        // Any other exception shows its own message after the context prefix.
        return p + (ex.Message ?? L.T("Err_Unknown"));
    }
}
