// The host example's start: dotnet run --project host -- [--client] [--seed N] NAME...
using System;
using System.Collections.Generic;
using System.Text;
using CardGamesHost;

// Reads player names, a client flag and an optional random seed from the arguments, spawns those
// players in a World, loads the plug-in, then prints World.Run's reply to each input line until
// input ends.
Console.OutputEncoding = Encoding.UTF8;
bool client = false;
var names = new List<string>();
// A --seed not followed by an integer falls through and is taken as a player name, as is any other
// unknown flag.
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--client") client = true;
    else if (args[i] == "--seed" && i + 1 < args.Length && int.TryParse(args[i + 1], out int seed)) { UnityEngine.Random.InitState(seed); i++; }
    else names.Add(args[i]);
}
if (names.Count == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project host -- [--client] [--seed N] NAME...");
    return 2;
}

var world = new World();
world.Spawn(names, client);
world.LoadPlugin();
string line;
while ((line = Console.ReadLine()) != null) Console.Write(world.Run(line));
return 0;
