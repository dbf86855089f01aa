namespace Kafka.Tests;

public class GameTests
{
    [Fact]
    public void G1_LeftClickStartsTheGame()
    {
        using var game = new GameRunner();
        Assert.Equal("GS_TITLE", game.State);
        game.Click();
        game.Frame(() => game.State == "GS_FREE");
    }

    [Fact]
    public void G7_ClosingTheWindowEndsTheGame()
    {
        var game = new GameRunner();
        game.CloseWindow();
        Assert.True(game.Exited);
    }
}
