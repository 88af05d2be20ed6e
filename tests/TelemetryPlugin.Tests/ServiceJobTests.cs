using System.IO;
using System.Linq;
using NordaDex.TelemetryPlugin;
using Xunit;
using static NordaDex.TelemetryPlugin.Tests.PluginHarness;

namespace NordaDex.TelemetryPlugin.Tests
{
    /// <summary>The jobs that go through the lap-time service, run through the plug-in.</summary>
    public class ServiceJobTests : PluginTests
    {
        [Fact]
        public void GameFramesUploadASessionThenALapAndShutdownEndsTheSession()
        {
            var api = _harness.StartApi();
            _harness.SaveSettings(ApiKey, RigSlug);
            var plugin = _harness.StartPlugin();

            Drive(plugin, Frame(0, 50, 0), Frame(0, 49, 180));
            WaitFor(() => api.Sessions.Count == 1, "the session");
            Assert.Equal("Spa", (string)api.Sessions[0]["Track"]);
            Assert.Equal("AssettoCorsaCompetizione", (string)api.Sessions[0]["Game"]);

            Drive(plugin, Frame(1, 47.5, 200, lastLapSeconds: 92.345));
            WaitFor(() => api.Laps.Count == 1, "the lap");
            var lap = api.Laps[0];
            Assert.Equal(api.Sessions[0]["SessionId"], lap["SessionId"]);
            Assert.Equal(1, (int)lap["LapNumber"]);
            Assert.Equal(92.345, (double)lap["LapTimeSeconds"]);
            Assert.Equal(2.5, (double)lap["FuelUsedLitres"]);
            // What went out directly leaves the outbox with it, so no sync sends it again.
            Assert.False(WaitUntil(() => api.Replacements > 0, 1), "a record sent directly was sent again");

            _harness.End(plugin);
            // An end that shutdown cut short waits in the outbox for the next start.
            if (!WaitUntil(() => api.SessionEnds.Count == 1, 2)) _harness.StartPlugin();
            WaitFor(() => api.SessionEnds.Count == 1, "the session end");
            Assert.Equal("plugin_shutdown", (string)api.SessionEnds[0]["Reason"]);
            Assert.Equal(1, (int)api.SessionEnds[0]["CompletedLaps"]);
            Assert.Equal(api.Sessions[0]["SessionId"], api.SessionEnds[0]["SessionId"]);
        }

        [Fact]
        public void OutboxKeepsWhatCouldNotBeSentUntilASyncSendsIt()
        {
            _harness.SaveSettings("ndx-revoked-key", RigSlug);
            var plugin = _harness.StartPlugin();
            Drive(plugin, Frame(0, 50, 0), Frame(0, 49, 180));
            WaitFor(() => (string)Property(plugin, "NordaDexTelemetry.Status") == "Session buffered", "the session to be buffered");
            Drive(plugin, Frame(1, 48, 190));
            WaitFor(() => (string)Property(plugin, "NordaDexTelemetry.Status") == "Lap 1 buffered", "the lap to be buffered");

            // The service answers now, but refuses the key: nothing is sent, nothing is lost.
            var api = _harness.StartApi();
            Assert.True(plugin.PluginManager.TriggerAction("SyncBuffer"));
            WaitFor(() => (string)Property(plugin, "NordaDexTelemetry.Status") == "Sync stopped: 0/2 sent, 2 retained", "the refused sync");
            var kept = File.ReadAllLines(_harness.OutboxPath);
            Assert.Equal(new[] { "session", "lap" }, kept.Select(line => (string)Newtonsoft.Json.Linq.JObject.Parse(line)["kind"]));

            plugin.Settings.ApiKey = ApiKey;
            plugin.ApplySettings();
            plugin.PluginManager.TriggerAction("SyncBuffer");
            WaitFor(() => (string)Property(plugin, "NordaDexTelemetry.Status") == "Sync complete: 2 envelope(s) sent", "the sync");
            Assert.Single(api.Sessions);
            Assert.Equal(1, (int)api.Laps.Single()["LapNumber"]);
            Assert.False(File.Exists(_harness.OutboxPath));
        }

        [Fact]
        public async System.Threading.Tasks.Task PingNamesTheKeysOwnerOrSaysWhyNot()
        {
            _harness.StartApi();
            var plugin = _harness.StartPlugin();

            Assert.Equal("No API key configured", (await plugin.PingAsync()).ErrorMessage);

            plugin.Settings.ApiKey = "ndx-unknown";
            plugin.ApplySettings();
            var refused = await plugin.PingAsync();
            Assert.False(refused.Ok);
            Assert.StartsWith("HTTP 401 ", refused.ErrorMessage);

            plugin.Settings.ApiKey = ApiKey;
            plugin.ApplySettings();
            var ping = await plugin.PingAsync();
            Assert.True(ping.Ok);
            Assert.Equal("Demo Racing Club admin", ping.ApiKeyOwner);
            Assert.Equal("Connected as Demo Racing Club admin", Property(plugin, "NordaDexTelemetry.Status"));
        }

        [Fact]
        public void RigLookupFillsTheRigAndDriverProperties()
        {
            _harness.StartApi();
            _harness.SaveSettings(ApiKey, RigSlug);
            var plugin = _harness.StartPlugin();

            WaitFor(() => Property(plugin, "NordaDexTelemetry.Rig") != null, "the rig lookup");
            Assert.Equal("Rig 1", Property(plugin, "NordaDexTelemetry.Rig"));
            Assert.Equal("Ana Speed", Property(plugin, "NordaDexTelemetry.Driver"));
            Assert.Equal("7", Property(plugin, "NordaDexTelemetry.DriverNumber"));
            Assert.Equal("nordadex/demo-racing-club/rig-01/telemetry", plugin.CurrentTopic());
        }

        [Fact]
        public void BrokerSettingsFromTheServiceReachTheSettings()
        {
            _harness.Data.Organizations[0].Config["publish_hz"] = 25;
            _harness.StartApi();
            _harness.SaveSettings(ApiKey, RigSlug);
            var plugin = _harness.StartPlugin();

            WaitFor(() => plugin.Settings.RemoteConfig != null, "the broker settings");
            Assert.Equal("mqtt://127.0.0.1:1883", plugin.Settings.RemoteConfig.MqttUrl);
            Assert.Equal(25, plugin.Settings.RemoteConfig.PublishHz);
        }
    }
}
