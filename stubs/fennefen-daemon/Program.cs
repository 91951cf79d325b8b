/*
 * Stand-in for the real daemon, used to run the GUI on a machine without it (stubs/start).
 * `daemon` serves the GUI's pipe protocol (Daemon.cs); the other verbs are the command-line calls
 * the GUI starts as a process, each doing its small thing on the stand-in machine's state folder
 * ($FENNEFEN_STUB_STATE, default /tmp/fennefen-stub): autostart lists, the VHCI node, the
 * fennefen-daemon service file that stubs/windows/System32/sc.exe reads.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Fennefen.Stub;

internal static class Program
{
    public static string State =>
        Environment.GetEnvironmentVariable("FENNEFEN_STUB_STATE") is { Length: > 0 } s ? s : "/tmp/fennefen-stub";

    // The VHCI node is a file holding "ours", or "foreign NAME" when another generation owns it.
    public static string VhciNode => Path.Combine(State, "vhci");
    private static string ReinstallMark => Path.Combine(State, "vhci-reinstall");
    private static string DaemonService => Path.Combine(State, "services", "fennefen-daemon");

    public static int Main(string[] args)
    {
        Directory.CreateDirectory(State);
        string verb = args.Length > 0 ? args[0] : "";
        switch (verb)
        {
            case "daemon":
                return new Daemon(Option(args, "--pipe") ?? PipeFromEnv(),
                    Option(args, "--inventory") ?? Environment.GetEnvironmentVariable("FENNEFEN_STUB_INVENTORY")
                    ?? Path.Combine(AppContext.BaseDirectory, "inventory.json")).Run();
            case "autostart-list":
            case "autostart-add":
            case "autostart-remove":
                return Autostart(verb, args);
            case "vhci-status":
                return VhciStatus();
            case "vhci-ensure-node":
                if (!File.Exists(VhciNode))
                {
                    File.WriteAllText(VhciNode, "ours\n");
                    Console.WriteLine("VHCI node created");
                }
                if (File.Exists(ReinstallMark))
                {
                    Console.WriteLine("VHCI node ready; the node flagged for re-selection stays until a restart");
                    return 3;
                }
                Console.WriteLine("VHCI node ready");
                return 0;
            case "vhci-mark-reinstall":
                if (!File.Exists(VhciNode))
                {
                    Console.Error.WriteLine("no VHCI node to flag");
                    return 1;
                }
                File.WriteAllText(ReinstallMark, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
                Console.WriteLine("VHCI node flagged for driver re-selection at the next boot");
                return 0;
            case "detach-all":
                return DetachAll(Option(args, "--pipe") ?? PipeFromEnv());
            case "service-install":
                Directory.CreateDirectory(Path.GetDirectoryName(DaemonService)!);
                File.WriteAllText(DaemonService, "RUNNING 10 WIN32_OWN_PROCESS\n");
                Console.WriteLine("service fennefen-daemon installed and started");
                return 0;
            case "service-uninstall":
                File.Delete(DaemonService);
                Console.WriteLine("service fennefen-daemon removed");
                return 0;
            case "uninstall":
                File.Delete(DaemonService);
                File.Delete(Path.Combine(State, "autostart-user.txt"));
                File.Delete(Path.Combine(State, "autostart-system.txt"));
                Console.WriteLine("daemon registrations removed (service, autostart lists)");
                return 0;
            default:
                Console.Error.WriteLine($"fennefen-daemon (stand-in): unknown verb '{verb}'");
                return 2;
        }
    }

    private static string? Option(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static string PipeFromEnv() =>
        Environment.GetEnvironmentVariable("FENNEFEN_PIPE_OVERRIDE") is { Length: > 0 } p ? p : "fennefen";

    public static string AutostartFile(string scope) => Path.Combine(State, $"autostart-{scope}.txt");

    public static List<string> ReadList(string file) =>
        File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new();

    // autostart-list / -add / -remove --user|--system [BUSID]
    private static int Autostart(string verb, string[] args)
    {
        string? scope = args.Length > 1 ? args[1] switch { "--user" => "user", "--system" => "system", _ => null } : null;
        string busid = args.Length > 2 ? args[2].Trim() : "";
        if (scope == null || (verb != "autostart-list" && busid.Length == 0))
        {
            Console.Error.WriteLine($"usage: {verb} --user|--system" + (verb == "autostart-list" ? "" : " BUSID"));
            return 2;
        }
        string file = AutostartFile(scope);
        List<string> list = ReadList(file);
        if (verb == "autostart-list")
        {
            foreach (string b in list) Console.WriteLine(b);
            return 0;
        }
        if (verb == "autostart-add")
        {
            if (!list.Contains(busid)) list.Add(busid);
        }
        else if (!list.Remove(busid))
        {
            Console.Error.WriteLine($"{busid} is not in the {scope} autostart list");
            return 1;
        }
        File.WriteAllLines(file, list);
        return 0;
    }

    // 0 our VHCI answers, 1 not published, 4 a foreign generation answers.
    private static int VhciStatus()
    {
        if (!File.Exists(VhciNode))
        {
            Console.WriteLine("VHCI interface not published");
            return 1;
        }
        string node = File.ReadAllText(VhciNode).Trim();
        if (node.StartsWith("foreign"))
        {
            Console.WriteLine("VHCI answers, but it is another generation's: " + node);
            return 4;
        }
        Console.WriteLine("VHCI answers (ours)");
        return 0;
    }

    // Asks the running stand-in daemon to release every attachment; none running means none held.
    private static int DetachAll(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        try { pipe.Connect(1000); }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            Console.WriteLine("no daemon on pipe " + pipeName + ": nothing attached");
            return 0;
        }
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        var reader = new StreamReader(pipe, Encoding.UTF8);
        writer.WriteLine("{\"id\":1,\"cmd\":\"detach-all\"}");
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (JsonNode.Parse(line) is not JsonObject o || o["id"] is null) continue;
            Console.WriteLine($"released {o["count"]} attachment(s)");
            return 0;
        }
        Console.Error.WriteLine("daemon closed the pipe without answering");
        return 1;
    }
}
