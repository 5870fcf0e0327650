// Stand-in for the game's BF2.exe: it writes the arguments it was started with to bf2_args.txt
// beside itself, so a run can check what the launcher's Play button passes to the game.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bf2_args.txt");
        File.WriteAllText(file, string.Join(" ", args) + Environment.NewLine);
        Console.WriteLine("BF2 stand-in started with: " + string.Join(" ", args));
    }
}
