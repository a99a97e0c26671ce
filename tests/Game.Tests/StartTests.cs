using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests
{
    static StartTests()
    {
        // Every request goes to this machine, where nothing answers: the game starts offline.
        Environment.SetEnvironmentVariable("STUB_SERVER", "http://127.0.0.1:9");
        PlayerLoopHost.DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
        PlayerLoopHost.LogToConsole = false;
    }

    // Frames paced in real time, as the host runs them, so web requests finish as they would.
    static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 30) { PlayerLoopHost.Frame(1f / 30); Thread.Sleep(33); }
    }

    [Fact]
    public void LoginCardThenGuestPlayReachesTheHud()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (msg, stack, type) => { if (type == LogType.Exception) errors.Add(msg + "\n" + stack); };
        PlayerLoopHost.SceneBuilder = () => new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
        PlayerLoopHost.LoadScene();
        Run(2);
        var card = UiHost.Lines();
        Assert.Contains("[" + S.LoginGuest + "]", card);
        Assert.Contains("[" + S.LoginButton + "]", card);
        Assert.Null(GameBootstrap.Instance.Player);

        Assert.True(UiHost.Click(S.LoginGuest));
        Run(4);
        var hud = UiHost.Lines();
        Assert.DoesNotContain("[" + S.LoginGuest + "]", hud);
        Assert.Contains("[" + S.Travel + "]", hud);
        Assert.NotNull(GameBootstrap.Instance.Player);
        Assert.Empty(errors);
    }
}
