// Stand-in for the desktop interface Draberia. Started bare it stays running for one minute, as the
// running interface; started with arguments it prints them and appends them as one line to
// Draberia.log beside itself.
using System;
using System.IO;
using System.Threading;

if (args.Length == 0)
{
    Thread.Sleep(TimeSpan.FromMinutes(1));
    return;
}

var command = string.Join(" ", args);
Console.WriteLine($"Draberia: {command}");
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Draberia.log"), command + Environment.NewLine);
