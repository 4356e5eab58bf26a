using System;
using System.IO;
using StandIn;

// Loads the plug-ins from this program's folder, boots the game as host, then hands each line of
// standard input to the ship's terminal as the player's typed command and prints the answer,
// until the input ends or the game quits.
string gameRoot = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
GameHost.Start(gameRoot, AppContext.BaseDirectory);
string line;
while (!UnityEngine.Engine.QuitRequested && (line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    Console.WriteLine(GameHost.Type(line));
}
