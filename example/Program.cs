/*
 * Starts the mod as the game does, then reads one command a line from standard input and prints
 * what it did. Usage: dotnet run --project example -- <mod folder> [extra Defs folder]
 */
using System;
using LimworldPawnMod.Example;

Console.Write(Host.Start(args.Length > 0 ? args[0] : ".", args.Length > 1 ? args[1] : null));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length > 0)
    {
        Console.WriteLine("> " + line.Trim());
        Console.Write(Host.Run(line));
    }
}
