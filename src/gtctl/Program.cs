using GatedTunnel.Core.Ipc;
using GatedTunnel.MacOS;
using PipeClient = GatedTunnel.Core.Ipc.PipeClient;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // `--json` anywhere on the command line switches to machine-readable output.
        // `--anyway` anywhere switches off the refusal a connect would otherwise face --
        // a person who has been told what would happen and wants it anyway.
        bool json = args.Any(a => a.Equals("--json", StringComparison.OrdinalIgnoreCase));
        bool anyway = args.Any(a => a.Equals("--anyway", StringComparison.OrdinalIgnoreCase));
        // Anything starting with "--" is dropped here, so flags may sit anywhere and unknown flags
        // are ignored; only positional[0] is read, and extra words are ignored.
        string[] positional = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();

        if (positional.Length == 0)
        {
            Console.Error.WriteLine(
                 "usage: gtctl <command> [--json] [--anyway]\r\n\r\n"
                + "  status          what the service is doing\r\n"
                + "  connect         start the tunnel (held back while another VPN is up; --anyway to insist)\r\n"
                + "  disconnect      stop the tunnel\r\n"
                + "  refresh         fetch the subscription now\r\n"
                + "  enrol           mint a credential; only when there is none, or access has ended\r\n"
                + "  check-update    ask the service to poll the update feed\r\n"
                + "  apply-update    apply a staged update now");
            return 2;
        }

        Command command;
        // Lower-cased so "Status" and "STATUS" match, and both spellings of enrol map to one
        // command.
        switch (positional[0].ToLowerInvariant())
        {
            case "status": command = Command.GetStatus; break;
            case "connect": command = Command.Connect; break;
            case "disconnect": command = Command.Disconnect; break;
            case "refresh": command = Command.RefreshSubscription; break;
            case "enrol":
            case "enroll": command = Command.Enrol; break;
            case "check-update": command = Command.CheckForUpdate; break;
            case "apply-update": command = Command.ApplyUpdate; break;
            default:
                Console.Error.WriteLine(
                     "usage: gtctl <command> [--json] [--anyway]\r\n\r\n"
                    + "  status          what the service is doing\r\n"
                    + "  connect         start the tunnel (held back while another VPN is up; --anyway to insist)\r\n"
                    + "  disconnect      stop the tunnel\r\n"
                    + "  refresh         fetch the subscription now\r\n"
                    + "  enrol           mint a credential; only when there is none, or access has ended\r\n"
                    + "  check-update    ask the service to poll the update feed\r\n"
                    + "  apply-update    apply a staged update now");
                return 2;
        }

        // A second tunnel in the same routing table does not stack on the first -- the
        // last one up owns it, and the other tool's own page still says Connected while
        // nothing of the kind will happen. This is the place to say so, because here
        // there is still a choice: the service would go on to start anyway, at which
        // point the two are already fighting over the table.
        if (command == Command.Connect && OperatingSystem.IsMacOS() && !anyway)
        {
            // Returns the other VPN's name, or null when none is found. The check runs only on
            // macOS; other platforms go straight to the service.
            string? rival = OtherVpn.DetectOnThisMachine();
            if (rival != null)
            {
                Console.Error.WriteLine(
                    $"not connecting: {rival} is holding this machine's traffic, and GatedTunnel would be bypassed while it is. " +
                    $"Disconnect it first, or run `gtctl connect --anyway`.");
                // Exit codes: 0 ok, 1 the service answered with an error, 2 usage, 3 service
                // unreachable, 4 connect refused here.
                return 4;
            }
        }

        Response response;
        try
        {
            // Only an unreachable service is turned into exit 3; any other exception ends the
            // process unhandled.
            response = await PipeClient.SendAsync(command);
        }
        catch (ServiceUnavailableException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }

        if (json)
        {
            // Copies the contract options so turning on indentation does not change the shared
            // instance. In JSON mode the whole response goes to stdout, error included, and the
            // exit code still reflects Ok.
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                response, new System.Text.Json.JsonSerializerOptions(PipeContract.Json) { WriteIndented = true }));
        }
        else
        {
            if (!response.Ok) Console.Error.WriteLine($"error: {response.Error}");

            Status? s = response.Status;
            if (s != null)
            {
                // One instant for every line, so the day count cannot drift between calls.
                DateTimeOffset now = DateTimeOffset.UtcNow;
                Console.WriteLine($"state:         {s.State}{(s.Reconnecting ? " (reconnecting)" : "")}");
                // Enrolled but with no expiry prints "no".
                Console.WriteLine(s.Enrolled && s.ExpiresAt != null
                    ? $"enrolled:      yes, expires {s.ExpiresAt.Value.ToUniversalTime():yyyy-MM-dd HH:mm} UTC ({s.DaysRemaining(now)} days)"
                    : "enrolled:      no");
                Console.WriteLine("last refresh:  " + (s.LastRefreshAt?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-") + (s.LastRefreshAt != null ? " UTC" : ""));
                Console.WriteLine($"sing-box pid:  {s.SingBoxPid?.ToString() ?? "-"}");
                Console.WriteLine($"last error:    {s.LastError ?? "-"}");
                Console.WriteLine($"update:        {s.Update}{(s.UpdateVersion != null ? $" {s.UpdateVersion}" : "")}");
                Console.WriteLine($"service:       {s.ServiceVersion}");
            }
        }

        return response.Ok ? 0 : 1;
    }
}
