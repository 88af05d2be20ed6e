// Plays SimHub's part for the NordaDex plug-in here, and no more (SimHub itself can't be had):
//   SimHubHost FRAMES [ACTION ...]
// creates the PluginManager and the plug-in and starts it as SimHub does, hands it the game frames
// of FRAMES (one GameReaderCommon.GameData as JSON a line) 100 ms apart, triggers the named actions,
// lets its uploads finish, prints every property it attached, then ends it.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json;
using NordaDex.TelemetryPlugin;
using SimHub.Plugins;

namespace NordaDex.Stubs.Host
{
    public static class Program
    {
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(3);

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SimHubHost FRAMES [ACTION ...]");
                return 2;
            }

            var pluginManager = new PluginManager();
            var plugin = new NordaDexTelemetry { PluginManager = pluginManager };
            plugin.Init(pluginManager);

            var lineNumber = 0;
            foreach (var line in File.ReadLines(args[0]))
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line)) continue;
                GameData data = null;
                var error = "not a frame";
                try { data = JsonConvert.DeserializeObject<GameData>(line); }
                catch (JsonException ex) { error = ex.Message; }
                if (data == null)
                {
                    Console.WriteLine("{0} line {1}: unreadable frame skipped: {2}", args[0], lineNumber, error);
                    continue;
                }
                plugin.DataUpdate(pluginManager, ref data);
                Thread.Sleep(FrameInterval);
            }

            foreach (var action in args.Skip(1))
            {
                if (!pluginManager.TriggerAction(action)) Console.WriteLine("no action named " + action);
            }

            Thread.Sleep(SettleTime);
            foreach (var name in pluginManager.PropertyNames)
            {
                Console.WriteLine("{0} = {1}", name, pluginManager.GetPropertyValue(name));
            }
            plugin.End(pluginManager);
            return 0;
        }
    }
}
