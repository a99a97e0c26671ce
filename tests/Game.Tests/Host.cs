using System.Diagnostics;

// Plays the game as a user does: the host program (stubs/Player) in its own process, fed input lines,
// against the server stand-in started once in this test process.
static class Host
{
    static readonly Lazy<string> ServerUrl = new(() => StubServer.Server.Url(StubServer.Server.Start(0)));

    /// <summary>Runs the host with these input lines and returns what it printed.</summary>
    public static string Play(params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        psi.Environment["STUB_SERVER"] = ServerUrl.Value;
        psi.Environment["HH_DATA"] = Directory.CreateTempSubdirectory("hh-play-").FullName;
        using var p = Process.Start(psi);
        var log = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(string.Join("\n", lines.Append("quit")) + "\n");
        p.StandardInput.Close();
        string screen = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return screen + log.Result;
    }

    /// <summary>The screens printed by "screen", in order.</summary>
    public static List<string> Screens(string output) =>
        output.Split("--- screen at").Skip(1).Select(s => s.Split("\n---")[0]).ToList();
}
