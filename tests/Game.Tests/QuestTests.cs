using Xunit;

// Daily quests: a signed-in player's discovery counts on today's quests, and the day reported makes the streak.
public class QuestTests
{
    [Fact]
    public void DiscoveringAPlaceAdvancesTodaysQuestsAndTheStreak()
    {
        var s = Host.Screens(Host.Play(Host.SignUp("Testa", "quest@example.se").Concat(new[]
        {
            "wait 10", "click Hoppa över", "click " + S.Close,
            "key W 0.8", "key D 0.8", "wait 24", "click Samling", "wait 2", "screen",
        }).ToArray())).Single();
        Assert.Contains(S.QuestsTitle + "\n" + string.Format(S.StreakDays, 1), s);
        Assert.Matches(@"Upptäck \d+ platser\n1/\d+\n", s);
    }
}
