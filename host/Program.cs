/*
 * Builds one World from the options, then hands it each line of standard input until input ends,
 * returning 0.
 */
using System;
using Host;

// Usage: Host [--game DIR] [--tweaks] [--beowulf] [--dedicated], then commands on standard input.
string game = "game";
bool tweaks = false, beowulf = false, dedicated = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game": game = args[++i]; break;
        case "--tweaks": tweaks = true; break;
        case "--beowulf": beowulf = true; break;
        case "--dedicated": dedicated = true; break;
        // Any other argument ends the run with exit code 2 before a world is built.
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
var world = new World(game, tweaks, beowulf, dedicated);
string line;
while ((line = Console.ReadLine()) != null) world.Do(line);
return 0;
