using Xunit;

namespace Perimetro.Tests
{
    public class Startup
    {
        [Fact]
        public void PlayerStartsOnTheMainMenu()
        {
            string output = GamePlayer.Run(GamePlayer.NewData(), "screen", "quit");
            string screen = GamePlayer.LastScreen(output);
            Assert.Contains("--- screen: MainMenu", screen);
            Assert.Contains("selected: Canvas/MainPanel/Campaign", screen);
            Assert.Contains("MainPanel/Options/Label: Options", screen);
            Assert.DoesNotContain("error:", output);
        }
    }
}
