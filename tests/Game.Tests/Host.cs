using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

// The game runs in real time: one game at a time keeps its frames, and so its timing, as a player's.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Plays the game as a user does: the host program (stubs/Player) in its own process, fed input lines,
// against the server stand-in started once in this test process.
static class Host
{
    static readonly StringBuilder ServerConsole = new();
    static readonly Lazy<string> ServerUrl = new(() =>
    {
        // The server prints the sign-in codes it "sends" on its console: keep a copy to read them back.
        Console.SetOut(new Tee(Console.Out));
        // Each run starts from the data set alone, without what earlier runs kept.
        var state = Path.Combine(StubServer.Server.DataDir, "state");
        if (Directory.Exists(state)) Directory.Delete(state, true);
        return StubServer.Server.Url(StubServer.Server.Start(0));
    });

    public static string Url => ServerUrl.Value;

    /// <summary>Runs the host with these input lines and returns what it printed.</summary>
    public static string Play(params string[] lines) => Play(lines, null);

    public static string Play(string[] lines, string data)
    {
        using var p = Start(data);
        p.Send(lines);
        return p.Finish();
    }

    /// <summary>Starts the host; data is its player-data folder (a new one unless given), args the game's command line.</summary>
    public static Player Start(string data = null, params string[] args) => new Player(data ?? Directory.CreateTempSubdirectory("hh-play-").FullName, args);

    /// <summary>The input lines that create an account and sign in with the code the server printed.</summary>
    public static string[] SignUp(string name, string email) => new[]
    {
        "wait 2", "click Nytt konto", "click Namn", "type " + name, "click E-post", "type " + email, "click Registrera", "wait 3",
        "click Kod (samma kod som i appen)", "type {code:" + email + "}", "click Logga in",
    };

    /// <summary>The screens printed by "screen", in order.</summary>
    /// <summary>Sends the lines and a "screen", and returns that screen once printed.</summary>
    public static string Screen(Player game, params string[] lines)
    {
        int before = Screens(game.Printed).Count;
        game.Send(lines.Append("screen").ToArray());
        for (int i = 0; i < 600 && Screens(game.Printed).Count == before; i++) Thread.Sleep(100);
        Thread.Sleep(500);
        return Screens(game.Printed).Last();
    }

    /// <summary>Lets the game run, a screen a second, until a screen shows the text (or secs pass); returns that screen.</summary>
    public static string Until(Player game, string text, int secs)
    {
        string at = "";
        for (int i = 0; i < secs && !at.Contains(text); i++) at = Screen(game, "wait 1");
        return at;
    }

    public static List<string> Screens(string output) =>
        output.Split("--- screen at").Skip(1).Select(s => s.Split("\n---")[0]).ToList();

    public sealed class Player : IDisposable
    {
        readonly Process _p;
        readonly Task<string> _out, _log;
        readonly StringBuilder _printed = new();
        readonly int _from = ConsoleLength();

        internal Player(string data, string[] args)
        {
            var psi = new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, "Player.dll")))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.Environment["STUB_SERVER"] = Url;
            psi.Environment["HH_DATA"] = data;
            // The device's own settings folder (the chosen language) belongs to this player, not the machine's user.
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(data, "config");
            _p = Process.Start(psi);
            _out = Task.Run(() =>
            {
                var b = new char[4096];
                for (int n; (n = _p.StandardOutput.Read(b, 0, b.Length)) > 0;) lock (_printed) _printed.Append(b, 0, n);
                return Printed;
            });
            _log = _p.StandardError.ReadToEndAsync();
        }

        /// <summary>Sends input lines; "{code:email}" becomes the sign-in code once the server has printed it.</summary>
        public void Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                var m = Regex.Match(line, @"\{code:(.+?)\}");
                _p.StandardInput.WriteLine(m.Success ? line.Replace(m.Value, Code(m.Groups[1].Value)) : line);
                _p.StandardInput.Flush();
            }
        }

        /// <summary>What the host has printed so far (screens).</summary>
        public string Printed { get { lock (_printed) return _printed.ToString(); } }

        /// <summary>Quits and returns what the host printed (screens, then the game's log).</summary>
        public string Finish()
        {
            _p.StandardInput.WriteLine("quit");
            _p.StandardInput.Close();
            _p.WaitForExit();
            return _out.Result + _log.Result;
        }

        public void Dispose() { if (!_p.HasExited) _p.Kill(); _p.Dispose(); }

        // Only codes printed since this host started count.
        string Code(string email)
        {
            for (int i = 0; i < 600; i++, Thread.Sleep(100))
                lock (ServerConsole)
                {
                    var m = Regex.Matches(ServerConsole.ToString(_from, ServerConsole.Length - _from), "code for " + Regex.Escape(email) + @": (\d+)");
                    if (m.Count > 0) return m[^1].Groups[1].Value;
                }
            throw new TimeoutException("no code sent to " + email);
        }
    }

    // How much the server has printed so far (it is started first).
    static int ConsoleLength() { _ = Url; lock (ServerConsole) return ServerConsole.Length; }

    sealed class Tee(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char c) { lock (ServerConsole) ServerConsole.Append(c); inner.Write(c); }
        public override void Write(string s) { lock (ServerConsole) ServerConsole.Append(s); inner.Write(s); }
        public override void WriteLine(string s) { Write(s + "\n"); }
    }
}
