// The start: does the Unity player's part for the game's code (boot, frame loop, a text screen and typed
// input in place of a display and input devices) and nothing more; the game's own classes do the rest.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Example
{
    public static class Program
    {
        public static void Main()
        {
            Application.logMessageReceived += (condition, stackTrace, type) =>
                Console.WriteLine(type == LogType.Exception ? $"[{type}] {condition}\n{stackTrace}" : $"[{type}] {condition}");
            EngineHost.Start(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
            EngineHost.RunInitializeMethods(Assembly.Load("Game.Core"), Assembly.Load("EVTATRO.Client.Audio"),
                Assembly.Load("EVTATRO.Client.Net"), Assembly.Load("EVTATRO.Client.UI"));

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!EngineHost.QuitRequested)
            {
                EngineHost.RunFor(1.0 / 60);
                if (!lines.TryTake(out string line))
                {
                    if (lines.IsCompleted) break;
                    continue;
                }
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                if (!Run(line)) break;
            }
            EngineHost.Shutdown();
        }

        // One typed command; false ends the run.
        private static bool Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            bool found = true;
            switch (verb)
            {
                case "screen": Console.Write(UiDriver.Screen()); break;
                case "click": found = UiDriver.Click(arg); break;
                case "key": found = UiDriver.Key(arg); break;
                case "set":
                    // A field found by its placeholder may have spaces in its name: the first split that finds one.
                    int split = arg.IndexOf(' ');
                    while (!(found = UiDriver.Set(split < 0 ? arg : arg.Substring(0, split), split < 0 ? "" : arg.Substring(split + 1))) && split >= 0)
                        split = arg.IndexOf(' ', split + 1);
                    break;
                case "wait":
                    EngineHost.RunFor(double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? s : 1);
                    break;
                case "quit": return false;
                default: Console.WriteLine("commands: screen | click NAME|TEXT | set NAME VALUE | key KEYCODE | wait SECONDS | quit"); break;
            }
            if (!found) Console.WriteLine("not found: " + arg);
            return true;
        }
    }
}
