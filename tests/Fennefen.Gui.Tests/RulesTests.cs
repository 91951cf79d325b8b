/*
 * Checks two rule sets without any UI. The first is how FriendlyErrors.Map turns daemon error
 * codes, messages and exceptions into localized text with an optional context prefix. The second
 * is how DeviceModel derives its tag list, reset permission, port badge and display name.
 */
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;

namespace Fennefen.Gui.Tests;

public class RulesTests
{
    [Fact]
    public void FriendlyErrors_MapCodesWithAndWithoutContext()
    {
        Assert.Equal("Attach: " + L.T("Err_UnknownServer"), FriendlyErrors.Map("unknown_server", context: "Attach"));
        Assert.Equal(L.T("Err_UnknownServer"), FriendlyErrors.Map("unknown_server"));
        // Uppercase engine codes come back bare even with a context.
        Assert.Equal(L.T("Err_Busy"), FriendlyErrors.Map("BUSY", context: "Attach"));
        // Here the message, not the code, picks the text. For an unknown code the message is used
        // as is, and with no message the bare code is returned.
        Assert.Equal("Attach: " + L.T("Err_MustSpecifyServer"),
            FriendlyErrors.Map("bad_request", "please specify the 'server'", "Attach"));
        Assert.Equal("Attach: something odd", FriendlyErrors.Map("weird", "something odd", "Attach"));
        Assert.Equal("weird", FriendlyErrors.Map("weird"));

        var ex = new DaemonException("no_server", "not connected");
        ex.Details["last_error"] = "connect_timeout";
        // Details win over the code: last_error gives the timeout text. With only server_state
        // left, the connecting text is used; the cast picks the Exception overload, called without
        // a context.
        Assert.Equal("Attach: " + L.T("Err_ConnectTimeout"), FriendlyErrors.Map(ex, "Attach"));
        ex.Details.Remove("last_error");
        ex.Details["server_state"] = "connecting";
        Assert.Equal(L.T("Err_Connecting"), FriendlyErrors.Map((Exception)ex));
        Assert.Equal(L.F("Err_ConnectFailed", "tls_reset"), FriendlyErrors.MapLastError("tls_reset"));
        Assert.Equal("Detach: " + L.T("Err_ElevationDeclined"),
            FriendlyErrors.Map(new ElevationDeclinedException(), "Detach"));
    }

    [Fact]
    public void DeviceModel_TagsResetPortAndNameRules()
    {
        var d = new DeviceModel { Vid = "1234", Pid = "abcd", Tags = " lab , client-reset,,Reset-On-Detach, scanner" };
        // Items are trimmed and empty ones dropped. client-reset and Reset-On-Detach stay out of
        // the list, matched regardless of case.
        Assert.Equal(new[] { "lab", "scanner" }, d.TagList);
        Assert.True(d.PowerResetAllowed);
        d.Tags = "client-resetter";
        // A whole tag is needed, so client-resetter does not allow the reset.
        Assert.False(d.PowerResetAllowed);

        // The alias is "hub-port": the badge shows the port.
        d.Alias = "3-12";
        Assert.Equal("12", d.PortNumberDisplay);
        d.Alias = "3-1.2";
        // A dotted port after the dash, such as 1.2, gives no badge.
        Assert.Equal("", d.PortNumberDisplay);
        d.Alias = "3-";
        Assert.False(d.HasPortNumber);

        // The first non-empty value of Name, Product and Manufacturer wins, with vid:pid as the
        // last fallback.
        Assert.Equal("USB Device 1234:abcd", d.DisplayName);
        d.Manufacturer = "Acme";
        Assert.Equal("Acme", d.DisplayName);
        d.Product = "Scanner";
        Assert.Equal("Scanner", d.DisplayName);
        d.Name = "Front desk";
        Assert.Equal("Front desk", d.DisplayName);
    }
}
