using System.Diagnostics;
using System.Linq;
using System.Threading;
using NordaDex.TelemetryPlugin.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static NordaDex.TelemetryPlugin.Tests.PluginHarness;

namespace NordaDex.TelemetryPlugin.Tests
{
    /// <summary>Live telemetry through the plug-in to a real mosquitto broker.</summary>
    public class LiveTelemetryTests : PluginTests
    {
        /// <summary>
        /// The middle segments are the organization slug and the rig slug from the settings: test
        /// 677 shows "no-such-rig" in that place although it matches no rig.
        /// </summary>
        private const string Topic = "nordadex/demo-racing-club/rig-01/telemetry";

        private NordaDexTelemetry StartLivePlugin(Mosquitto broker, string rigSlug, int publishHz = 10)
        {
            // The config is edited before StartApi, so the API's config answer already carries
            // this broker's URL and the requested rate.
            _harness.Data.Organizations[0].Config["mqtt_url"] = broker.Url;
            _harness.Data.Organizations[0].Config["publish_hz"] = publishHz;
            _harness.StartApi();
            _harness.SaveSettings(ApiKey, rigSlug);
            var plugin = _harness.StartPlugin();
            // Only the prefix is checked because the status goes on with the frame count and the
            // rig text after "Connected".
            WaitFor(() => plugin.LiveStatus.StartsWith("Connected"), "the broker connection and the rig lookup");
            return plugin;
        }

        [Fact]
        public void GameFramesArriveAsJsonStampedWithTheRigAndTheBookedDriver()
        {
            using (var broker = new Mosquitto())
            {
                var messages = broker.Subscribe("nordadex/#");
                var plugin = StartLivePlugin(broker, RigSlug);

                WaitFor(() =>
                {
                    // A new frame is driven on each poll, so the wait ends as soon as any one of
                    // them reaches the subscriber.
                    Drive(plugin, Frame(3, 41.5, 212.34));
                    return !messages.IsEmpty;
                }, "a frame at the subscriber");

                messages.TryDequeue(out var message);
                // mosquitto_sub -v prints the topic, one space, then the payload, so the JSON
                // starts at Topic.Length + 1.
                Assert.StartsWith(Topic + " ", message);
                var frame = JObject.Parse(message.Substring(Topic.Length + 1));
                Assert.Equal("AssettoCorsaCompetizione", (string)frame["game"]);
                Assert.Equal("Spa", (string)frame["track"]);
                // The frame was driven at 212.34 km/h and arrives as 212.3, with one decimal.
                Assert.Equal(212.3, (double)frame["speedKmh"]);
                Assert.Equal(4, (int)frame["gear"]);
                Assert.Equal(41.5, (double)frame["fuelL"]);
                Assert.Equal(3, (int)frame["lap"]["completed"]);
                Assert.Equal("rig-01", (string)frame["rig"]["id"]);
                Assert.Equal("Rig 1", (string)frame["rig"]["name"]);
                Assert.Equal("bk-1001", (string)frame["nordadexDriver"]["id"]);
                Assert.Equal("Ana Speed", (string)frame["nordadexDriver"]["nickname"]);
                Assert.Equal("7", (string)frame["nordadexDriver"]["driverNumber"]);
                // The count must start with 1 to 9, so at least one frame must have been sent.
                Assert.Matches("^Connected — [1-9][0-9]* frame\\(s\\) sent to " + Topic + "\\. Rig 1: Ana Speed #7\\.$", plugin.LiveStatus);
            }
        }

        [Fact]
        public void FramesCloserTogetherThanThePublishRateAreNotSent()
        {
            using (var broker = new Mosquitto())
            {
                var messages = broker.Subscribe("nordadex/#");
                var plugin = StartLivePlugin(broker, RigSlug, publishHz: 2);

                var clock = Stopwatch.StartNew();
                // 24 frames 50 ms apart take about 1.2 s plus the time Drive takes, which elapsed
                // measures.
                for (var i = 0; i < 24; i++)
                {
                    Drive(plugin, Frame(0, 50, 100 + i));
                    Thread.Sleep(50);
                }
                var elapsed = clock.Elapsed;
                // Gives frames already published time to reach the subscriber before counting.
                Thread.Sleep(500);

                // One frame every 500 ms at the most, out of a frame every 50 ms.
                Assert.InRange(messages.Count, 2, (int)(elapsed.TotalMilliseconds / 500) + 1);
            }
        }

        [Fact]
        public void ARigSlugThatMatchesNoRigIsNamedInTheLiveStatus()
        {
            using (var broker = new Mosquitto())
            {
                var plugin = StartLivePlugin(broker, "no-such-rig");

                // With no matching rig, the plug-in's Rig property reads as null.
                Assert.Null(Property(plugin, "NordaDexTelemetry.Rig"));
                Assert.Equal("Connected — 0 frame(s) sent to nordadex/demo-racing-club/no-such-rig/telemetry. "
                    + "Rig slug \"no-such-rig\" matches no rig in NordaDex admin.", plugin.LiveStatus);
            }
        }

        [Fact]
        public void ABrokerThatRefusesTheConnectionLeavesThePublisherDisconnectedWithTheReason()
        {
            // allow_anonymous false makes this broker turn away the publisher, which connects
            // without credentials.
            using (var broker = new Mosquitto(allowAnonymous: false))
            using (var publisher = new MqttPublisher(MqttEndpoint.Parse(broker.Url), "nordadex-test", null))
            {
                // LastError is empty until the first failure, so this waits for the refusal to be
                // recorded.
                WaitFor(() => publisher.LastError != "", "the refusal");
                Assert.Equal("broker refused connection: not authorized", publisher.LastError);
                Assert.NotEqual(MqttPublisher.State.Connected, publisher.CurrentState);
            }
        }

        [Fact]
        public void AnUnreachableBrokerIsRetriedAfterTheBackoffNotAtThePublishRate()
        {
            var failures = 0;
            // FreePort returns a loopback port whose probe listener is already stopped, so
            // connecting to it fails.
            var endpoint = MqttEndpoint.Parse("mqtt://127.0.0.1:" + NordaDex.Stubs.Api.ApiServer.FreePort());
            // The counter is incremented with Interlocked so that the callback may run on any
            // thread.
            using (var publisher = new MqttPublisher(endpoint, "nordadex-test", msg => Interlocked.Increment(ref failures)))
            {
                // 20 publishes 50 ms apart span about 1 s, which is shorter than the 2 s backoff.
                for (var i = 0; i < 20; i++)
                {
                    publisher.Publish("nordadex/org/rig/telemetry", "{}");
                    Thread.Sleep(50);
                }
                // The first attempt fails at once; the next waits out the 2 s backoff.
                Assert.Equal(1, failures);
            }
        }
    }
}
