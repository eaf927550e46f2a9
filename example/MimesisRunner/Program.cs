// Console runner: starts the mod in the stand-in game, then reads commands from standard input
// between frames. After each command it prints what the frame drew (the mod's log lines are
// printed as they are written).
//   key <KeyCode>   press a key for one frame (Tab, F6, Alpha1, Escape, ...)
//   click <x> <y>   left click at a point, in pixels from the top left
//   step [n]        step n frames (1 by default)
//   quit            shut the mod down and stop
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MimesisRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var userData = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "UserData");
            var host = Host.Start(userData);
            host.Step();
            Print(host);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    switch (words[0])
                    {
                        case "key": host.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
                        case "click": host.Click(Number(words[1]), Number(words[2])); break;
                        case "step": host.Step(words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                        case "quit": host.Quit(); return 0;
                        default: Console.WriteLine("? key <KeyCode> | click <x> <y> | step [n] | quit"); continue;
                    }
                }
                catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + error.Message);
                    continue;
                }
                Print(host);
            }
            host.Quit();
            return 0;
        }

        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        private static void Print(Host host)
        {
            Console.WriteLine("-- frame " + host.Frame + " --");
            // Controls only: labels, buttons and text fields, not the textures behind them.
            foreach (var entry in host.Drawn()) if (entry.Kind != "Texture") Console.WriteLine("  " + entry);
        }
    }
}
