using System.IO;
using Xunit;
namespace BangBangTests
{
    public class FightTests
    {
        [Fact]
        public void Scratch()
        {
            using var game = new Game();
            string o = game.Run("play", "wildhunt", "wait 30", "killall", "wait 1");
            File.WriteAllText("/tmp/scratch/fight.txt", game.Output.ToString());
        }
    }
}
