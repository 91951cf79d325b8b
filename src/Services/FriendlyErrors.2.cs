/*
 * Turns daemon error codes and exceptions into localized text for the user through L.T and L.F.
 * Map(Exception) sends a DaemonException on to Map(DaemonException), which passes its code,
 * message and details to the string overload; most codes there get a "context: " prefix. For
 * "no_server" the details decide the message: last_error goes through MapLastError, and otherwise
 * server_state picks one. Unrecognised codes fall back to the daemon's message, then the raw code,
 * then a generic unknown text.
 */
using System;
using System.Collections.Generic;
using Fennefen.Gui.Localization;

namespace Fennefen.Gui.Services;

public static class FriendlyErrors
{
    /// <summary>
    /// An empty code maps to an empty string; any other unknown code is formatted into
    /// Err_ConnectFailed, so the raw code still reaches the user.
    /// </summary>
    public static string MapLastError(string code) => code switch
    {
        "" => "",
        "connect_refused" => L.T("Err_ConnectRefused"),
        "connect_timeout" => L.T("Err_ConnectTimeout"),
        "connect_unreachable" => L.T("Err_ConnectUnreachable"),
        "connect_other" => L.T("Err_ConnectOther"),
        "handshake_io" => L.T("Err_HandshakeIo"),
        "handshake_rejected" => L.T("Err_HandshakeRejected"),
        "handshake_bad_server" => L.T("Err_HandshakeBadServer"),
        "key_not_assigned" => L.T("Err_KeyNotAssigned"),
        "ip_not_allowed" => L.T("Err_IpNotAllowed"),
        "handshake_other" => L.T("Err_HandshakeOther"),
        "no_pubkey" => L.T("Err_NoPubkey"),
        "no_identity" => L.T("Err_NoIdentity"),
        "key_load" => L.T("Err_KeyLoad"),
        _ => L.F("Err_ConnectFailed", code),
    };

    public static string Map(
        string code,
        string? daemonMessage = null,
        string? context = null,
        IReadOnlyDictionary<string, string>? details = null)
    {
        // For example, context "Attach" gives the prefix "Attach: ", while a null or empty context
        // adds nothing.
        string prefix = string.IsNullOrEmpty(context) ? "" : context + ": ";

        switch (code)
        {
            case "no_server":
            {
                // Missing details or missing keys read as "".
                string lastError = details != null && details.TryGetValue("last_error", out var le) ? le : "";
                string serverState = details != null && details.TryGetValue("server_state", out var ss) ? ss : "";
                // last_error takes precedence, so {last_error: "connect_timeout", server_state:
                // "connecting"} yields the timeout text rather than the connecting one.
                if (!string.IsNullOrEmpty(lastError))
                {
                    return prefix + MapLastError(lastError);
                }

                if (serverState == "connecting")
                {
                    return prefix + L.T("Err_Connecting");
                }
                // A missing server_state reads as "" and counts as not connected yet; any other
                // state falls through to Err_DaemonNoServer.
                if (serverState == "disconnected" || serverState == "")
                {
                    return prefix + L.T("Err_NotConnectedYet");
                }

                return prefix + L.T("Err_DaemonNoServer");
            }
            case "unknown_server":
                return prefix + L.T("Err_UnknownServer");
            case "server_not_connected":
                return prefix + L.T("Err_ServerNotConnected");
            // This guarded case must stay above the plain bad_request case, which would otherwise
            // catch every bad_request.
            case "bad_request" when daemonMessage != null && daemonMessage.Contains("specify the 'server'"):
                return prefix + L.T("Err_MustSpecifyServer");
            case "bad_request":
                return prefix + L.T("Err_BadRequest");
            case "unknown_busid":
                return prefix + L.T("Err_UnknownBusid");
            case "unknown_cmd":
                return prefix + L.T("Err_UnknownCmd");
            case "thread_create_failed":
                return prefix + L.T("Err_ThreadCreate");
            case "slot_full":
                return prefix + L.T("Err_SlotFull");
            case "server":
                return prefix + L.T("Err_Server");
            // The upper-case codes below return their text without the context prefix.
            case "ALREADY_ATTACHED":
                return L.T("Err_AlreadyAttached");
            case "BUSY":
                return L.T("Err_Busy");
            case "NOT_FOUND":
                return L.T("Err_NotFound");
            case "ACCESS_DENIED":
                return L.T("Err_AccessDenied");
            case "PORT_NOT_CONNECTED":
                return L.T("Err_PortNotConnected");
            case "wire_error":
                return L.T("Err_WireError");
            default:
                // Unknown codes prefer the daemon's own message over the bare code.
                if (!string.IsNullOrEmpty(daemonMessage))
                {
                    return prefix + daemonMessage;
                }

                return prefix + (string.IsNullOrEmpty(code) ? L.T("Err_Unknown") : code);
        }
    }

    public static string Map(DaemonException ex, string? context = null)
        => Map(ex.Code, ex.Message, context, ex.Details);

    public static string Map(Exception ex, string? context = null)
    {
        if (ex is DaemonException de)
        {
            return Map(de, context);
        }

        string prefix = string.IsNullOrEmpty(context) ? "" : context + ": ";
        if (ex is ElevationDeclinedException)
        {
            return prefix + L.T("Err_ElevationDeclined");
        }

        // Other exceptions show their own message after the prefix, with Err_Unknown only when the
        // message is null.
        return prefix + (ex.Message ?? L.T("Err_Unknown"));
    }
}
