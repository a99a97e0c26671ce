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

    // Frames paced in real time, as the host runs them, so web requests finish as they would:
    // until the screen shows the label (at most the given seconds), then one second more, so the
    // new screen's Start and first Updates run too.
    static List<string> RunUntil(string label, float seconds)
    {
        float t = 0;
        for (; t < seconds && !UiHost.Lines().Contains(label); t += 1f / 30) Frame();
        for (float end = t + 1; t < end; t += 1f / 30) Frame();
        return UiHost.Lines();
    }

    static void Frame() { PlayerLoopHost.Frame(1f / 30); Thread.Sleep(33); }

    [Fact]
    public void LoginCardThenGuestPlayReachesTheHud()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (msg, stack, type) => { if (type == LogType.Exception) errors.Add(msg + "\n" + stack); };
        PlayerLoopHost.SceneBuilder = () => new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
        PlayerLoopHost.LoadScene();
        var card = RunUntil("[" + S.LoginGuest + "]", 20);
        Assert.Contains("[" + S.LoginGuest + "]", card);
        Assert.Contains("[" + S.LoginButton + "]", card);
        Assert.Null(GameBootstrap.Instance.Player);

        Assert.True(UiHost.Click(S.LoginGuest));
        var hud = RunUntil("[" + S.Travel + "]", 30);
        Assert.DoesNotContain("[" + S.LoginGuest + "]", hud);
        Assert.Contains("[" + S.Travel + "]", hud);
        Assert.NotNull(GameBootstrap.Instance.Player);
        Assert.Empty(errors);
    }
}
