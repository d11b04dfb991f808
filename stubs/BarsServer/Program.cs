// A stand-in for the game's servers: the sign-in service, the server list and the game server, in
// one plain program on 127.0.0.1. Started as
//   dotnet run --project stubs/BarsServer -- --port N [--self-hosted [--password P]]
// A self-hosted instance lists itself on, and checks its join passes with, the world instance
// whose list BARS_SERVER_LIST names (for example http://127.0.0.1:8080/servers).
namespace BarsServer;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        int port = 0;
        bool selfHosted = false;
        string password = "";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--self-hosted") selfHosted = true;
            else if (args[i] == "--password" && i + 1 < args.Length) password = args[++i];
            else { Console.Error.WriteLine("usage: BarsServer --port N [--self-hosted [--password P]]"); return 2; }
        }
        if (port < 1 || port > 65535) { Console.Error.WriteLine("usage: BarsServer --port N [--self-hosted [--password P]]"); return 2; }
        var list = Environment.GetEnvironmentVariable("BARS_SERVER_LIST");
        if (selfHosted && string.IsNullOrEmpty(list))
        {
            Console.Error.WriteLine("A self-hosted instance needs BARS_SERVER_LIST, the world instance's list (http://127.0.0.1:N/servers).");
            return 2;
        }
        using var server = new StandIn(port, selfHosted, password, selfHosted ? list : null);
        await server.Start();
        Console.WriteLine(server.Describe());
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
        return 0;
    }
}
