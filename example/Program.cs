// Plays the game from typed commands, one a line: KEYS FRAMES, where KEYS is wait or any of left,
// right, up, action and esc joined by +, held for FRAMES frames of 0.02 s. A status line follows each.
using System;
using UnityEngine;

if (args.Length > 0)
{
    UnityEngine.Random.InitState(int.Parse(args[0]));
}
Scenes.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length != 2 || !int.TryParse(parts[1], out var frames))
    {
        Console.WriteLine("expected KEYS FRAMES, for example: right 120");
        continue;
    }
    Scenes.Hold(parts[0].Split('+'));
    for (var i = 0; i < frames; i++)
    {
        Engine.Frame();
    }
    Console.WriteLine(Scenes.Status());
}
