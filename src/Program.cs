/*
 * Creates the game, runs it until it exits, then disposes it.
 */
namespace FpsBase;

public static class Program
{
    [System.STAThread]
    private static void Main()
    {
        using var game = new Game1();
        game.Run();
    }
}
