/*
 * Sets the application name and version from the command line, then prints talrito's core version,
 * a file's MD5 hash and the silent update check result.
 */
using Core;
using System;

// Usage: Example.exe NAME VERSION FILE VERSION_URL
class Program
{
    static void Main(string[] args)
    {
        // Four arguments are required; with fewer, indexing args throws IndexOutOfRangeException
        // before anything is printed.
        var core = new talrito { ApplicationName = args[0], ApplicationVersion = args[1] };
        Console.WriteLine(core.CoreVersion);
        Console.WriteLine("MD5 of " + args[2] + ": " + core.GenerateMD5(args[2]));
        Console.WriteLine("Newer version at " + args[3] + ": " + (core.UpdateCheckSilent(args[3]) ? "no" : "yes, or the check failed"));
    }
}
