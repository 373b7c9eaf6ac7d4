/*
 * Stand-in for the downloaded client: says that it ran, and from where, on stdout and in
 * standin-client.txt under the user's local application data SKDesk folder.
 */
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static void Main()
    {
        string line = DateTime.Now.ToString("O") + " stand-in client ran from " + Assembly.GetExecutingAssembly().Location;
        Console.WriteLine(line);
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SKDesk");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "standin-client.txt"), line + Environment.NewLine);
    }
}
