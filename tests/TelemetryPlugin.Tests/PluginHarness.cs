using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameReaderCommon;
using NordaDex.Stubs.Api;
using NordaDex.TelemetryPlugin;
using SimHub.Plugins;
using Xunit;

// The plug-in's settings live under the current directory and its outbox under XDG_DATA_HOME:
// both are the process's, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordaDex.TelemetryPlugin.Tests
{
    /// <summary>
    /// Joins NordaDexTelemetry the way SimHub does, with its settings and outbox in a temporary
    /// folder, against the lap-time service stand-in started in-process.
    /// </summary>
    public sealed class PluginHarness : IDisposable
    {
        public const string ApiKey = "ndx-demo-key";
        public const string RigSlug = "rig-1";

        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly List<NordaDexTelemetry> _plugins = new List<NordaDexTelemetry>();

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "nordadex-tests-" + Guid.NewGuid().ToString("N"));
        public ApiData Data { get; } = ApiServer.LoadData(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nordadex-data.json"));
        public ApiServer Api { get; private set; }

        public PluginHarness()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            // Nothing listens here until StartApi.
            Environment.SetEnvironmentVariable("NORDADEX_API_URL", "http://127.0.0.1:" + ApiServer.FreePort());
        }

        public string OutboxPath => Path.Combine(Folder, "NordaDex", "TelemetryPlugin", "outbox.ndjson");

        public ApiServer StartApi()
        {
            Api = new ApiServer(Data);
            Api.Start(ApiServer.FreePort());
            Environment.SetEnvironmentVariable("NORDADEX_API_URL", Api.BaseUrl);
            return Api;
        }

        /// <summary>The settings a user saved in an earlier run.</summary>
        public void SaveSettings(string apiKey, string rigSlug)
        {
            new NordaDexTelemetry().SaveCommonSettings("GeneralSettings",
                new TelemetryPluginSettings { ApiKey = apiKey, RigId = rigSlug });
        }

        /// <summary>As SimHub starts a plug-in: its PluginManager set, then Init.</summary>
        public NordaDexTelemetry StartPlugin()
        {
            var plugin = new NordaDexTelemetry { PluginManager = new PluginManager() };
            plugin.Init(plugin.PluginManager);
            _plugins.Add(plugin);
            return plugin;
        }

        public static void Drive(NordaDexTelemetry plugin, params GameData[] frames)
        {
            foreach (var frame in frames)
            {
                var data = frame;
                plugin.DataUpdate(plugin.PluginManager, ref data);
            }
        }

        public static object Property(NordaDexTelemetry plugin, string name) => plugin.PluginManager.GetPropertyValue(name);

        public static GameData Frame(int completedLaps, double fuel, double speed, string track = "Spa",
            double lastLapSeconds = 90.5)
        {
            return new GameData
            {
                GameName = "AssettoCorsaCompetizione",
                GameRunning = true,
                NewData = new StatusDataBase
                {
                    TrackName = track, CarId = "gt3", CarModel = "GT3 Car", SessionTypeName = "Practice",
                    PlayerName = "Ana", CompletedLaps = completedLaps, Fuel = fuel, SpeedKmh = speed, Gear = "4",
                    LastLapTime = TimeSpan.FromSeconds(lastLapSeconds), Sector2LastLapTime = TimeSpan.FromSeconds(30),
                    IsLapValid = true,
                },
            };
        }

        public static bool WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static void WaitFor(Func<bool> condition, string what, double seconds = 10) =>
            Assert.True(WaitUntil(condition, seconds), "timed out waiting for " + what);

        /// <summary>As SimHub shuts a plug-in down.</summary>
        public void End(NordaDexTelemetry plugin)
        {
            _plugins.Remove(plugin);
            plugin.End(plugin.PluginManager);
        }

        public void Dispose()
        {
            foreach (var plugin in _plugins.ToArray()) End(plugin);
            Api?.Dispose();
            Environment.SetEnvironmentVariable("NORDADEX_API_URL", null);
            Directory.SetCurrentDirectory(_previousDirectory);
            try { Directory.Delete(Folder, true); }
            catch (IOException) { } // a late outbox write; the folder is a temporary one
        }
    }

    /// <summary>A test class whose tests each get a harness of their own.</summary>
    public abstract class PluginTests : IDisposable
    {
        protected readonly PluginHarness _harness = new PluginHarness();

        /// <summary>Run by xunit once the plug-in's pending uploads are done, so none of them finds its folder gone.</summary>
        public void Dispose() => _harness.Dispose();
    }
}
