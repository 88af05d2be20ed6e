using System;
using System.IO;
using GameReaderCommon;
using NordaDex.SimHubPlugin.Models;
using NordaDex.SimHubPlugin.Services;
using NordaDex.TelemetryPlugin;
using NordaDex.TelemetryPlugin.Services;
using Xunit;

namespace NordaDex.TelemetryPlugin.Tests
{
    public class TopicTests
    {
        [Theory]
        [InlineData(" Rig 7! ", "rig-7")]
        [InlineData("a  b", "a--b")]
        [InlineData("Åre_Hall-2", "re_hall-2")]
        [InlineData("   ", "")]
        [InlineData(null, "")]
        public void TopicSegmentKeepsOnlyLowerCaseLettersDigitsDashAndUnderscore(string value, string expected)
        {
            Assert.Equal(expected, TelemetryPluginSettings.TopicSegment(value));
        }

        [Fact]
        public void TelemetryTopicNeedsBothParts()
        {
            Assert.Equal("nordadex/north-club/rig-1/telemetry", TelemetryPluginSettings.TelemetryTopic("North Club", "Rig 1"));
            Assert.Null(TelemetryPluginSettings.TelemetryTopic(null, "rig-1"));
            Assert.Null(TelemetryPluginSettings.TelemetryTopic("org", "!!!"));
        }
    }

    public class MqttEndpointTests
    {
        [Theory]
        [InlineData("mqtt://broker.example", "broker.example", 1883, false)]
        [InlineData("broker.example:1999", "broker.example", 1999, false)]
        [InlineData("tcp://broker.example:1884", "broker.example", 1884, false)]
        [InlineData("mqtts://broker.example", "broker.example", 8883, true)]
        [InlineData("ssl://broker.example:9883", "broker.example", 9883, true)]
        public void SchemeGivesTransportAndDefaultPort(string url, string host, int port, bool tls)
        {
            var endpoint = MqttEndpoint.Parse(url);
            Assert.Equal(host, endpoint.Host);
            Assert.Equal(port, endpoint.Port);
            Assert.Equal(tls, endpoint.UseTls);
        }

        [Fact]
        public void UserInfoIsUnescapedAndGivenCredentialsWin()
        {
            var fromUrl = MqttEndpoint.Parse("mqtt://rig%40club:p%3Ass@broker.example");
            Assert.Equal("rig@club", fromUrl.Username);
            Assert.Equal("p:ss", fromUrl.Password);
            Assert.Equal("mqtt://broker.example:1883", fromUrl.ToString());

            var given = MqttEndpoint.Parse("mqtt://a:b@broker.example", "user", "secret");
            Assert.Equal("user", given.Username);
            Assert.Equal("secret", given.Password);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(" ")]
        [InlineData("http://broker.example")]
        [InlineData("mqtt://")]
        public void UnusableUrlGivesNull(string url)
        {
            Assert.Null(MqttEndpoint.Parse(url));
        }
    }

    public class TelemetryFrameBuilderTests
    {
        [Fact]
        public void FlagsWinInOrderCheckeredFirstGreenLast()
        {
            var status = new StatusDataBase { Flag_Green = 1, Flag_Blue = 1, Flag_Yellow = 1 };
            Assert.Equal("yellow", TelemetryFrameBuilder.Flag(status));
            status.Flag_Black = 1;
            Assert.Equal("black", TelemetryFrameBuilder.Flag(status));
            status.Flag_Checkered = 1;
            Assert.Equal("checkered", TelemetryFrameBuilder.Flag(status));
            Assert.Null(TelemetryFrameBuilder.Flag(new StatusDataBase()));
        }

        [Theory]
        [InlineData(" r ", -1)]
        [InlineData("N", 0)]
        [InlineData("4", 4)]
        [InlineData("", null)]
        [InlineData("P", null)]
        public void GearTextBecomesNumber(string gear, int? expected)
        {
            Assert.Equal(expected, TelemetryFrameBuilder.ParseGear(gear));
        }

        [Fact]
        public void ZeroReadingsAreSentAsNullAndValuesRounded()
        {
            var frame = TelemetryFrameBuilder.Build(new GameData
            {
                GameName = "AC",
                GameRunning = true,
                NewData = new StatusDataBase
                {
                    SpeedKmh = 123.456, Gear = "3", Rpms = 6500.9, Fuel = 41.237,
                    CarCoordinates = new[] { 10.123, 5.0, -3.456 },
                    LastLapTime = TimeSpan.FromSeconds(83.45678),
                    Sector1LastLapTime = TimeSpan.FromSeconds(28.1),
                },
            });
            Assert.Equal(123.5, frame.SpeedKmh);
            Assert.Equal(6500, frame.Rpm);
            Assert.Equal(41.24, frame.FuelL);
            Assert.Equal(10.12, frame.X);
            Assert.Equal(-3.46, frame.Z);
            Assert.Equal(83.457, frame.Lap.LastS);
            Assert.Equal(new double?[] { 28.1, null, null }, frame.Lap.LastSectorsS);
            Assert.Null(frame.TrackLengthM);
            Assert.Null(frame.AirTempC);
            Assert.Null(frame.MaxRpm);
            Assert.Null(frame.Position);
            Assert.Null(frame.SessionTimeLeftS);
            Assert.False(frame.InPit);
        }

        [Fact]
        public void NoPositionWhenXAndZAreZeroOrMissing()
        {
            foreach (var xyz in new[] { new[] { 0.0, 7.0, 0.0 }, new[] { 1.0, 2.0 }, null })
            {
                var frame = TelemetryFrameBuilder.Build(new GameData { NewData = new StatusDataBase { CarCoordinates = xyz } });
                Assert.Null(frame.X);
                Assert.Null(frame.Z);
            }
        }
    }

    public class LapTrackerTests
    {
        [Fact]
        public void SessionStartsOnceThenALapCarriesItsFuelAndSpeedFigures()
        {
            var tracker = new LapTracker();
            SessionData started = null;
            LapData lap = null;
            int starts = 0;
            tracker.SessionStarted += s => { started = s; starts++; };
            tracker.LapCompleted += l => lap = l;

            tracker.Update(PluginHarness.Frame(2, 50, 300));   // first tick: seeds the session, not a sample
            tracker.Update(PluginHarness.Frame(2, 49, 100));
            tracker.Update(PluginHarness.Frame(2, 48, 200));
            Assert.Null(lap);
            tracker.Update(PluginHarness.Frame(3, 47.5, 150));

            Assert.Equal(1, starts);
            Assert.Equal("Spa", started.Track);
            Assert.Equal("GT3 Car", started.CarModel);
            Assert.Equal(started.SessionId, lap.SessionId);
            Assert.Equal(3, lap.LapNumber);
            Assert.Equal(90.5, lap.LapTimeSeconds);
            Assert.Equal(0, lap.Sector1Seconds);
            Assert.Equal(30, lap.Sector2Seconds);
            Assert.Equal(2.5, lap.FuelUsedLitres);
            Assert.Equal(200, lap.TopSpeedKmh);
            Assert.Equal(150, lap.AverageSpeedKmh);
            Assert.True(lap.Valid);
        }

        [Fact]
        public void SessionEndsOnChangeOnGameStopAndWhenEndedOnce()
        {
            var tracker = new LapTracker();
            var started = new System.Collections.Generic.List<SessionData>();
            var ended = new System.Collections.Generic.List<SessionEndData>();
            tracker.SessionStarted += started.Add;
            tracker.SessionEnded += ended.Add;

            tracker.Update(PluginHarness.Frame(0, 50, 0));
            tracker.Update(PluginHarness.Frame(1, 48, 100));
            tracker.Update(PluginHarness.Frame(0, 50, 0, track: "Monza"));
            Assert.Equal("session_change", ended[0].Reason);
            Assert.Equal(started[0].SessionId, ended[0].SessionId);
            Assert.Equal(1, ended[0].CompletedLaps);

            tracker.Update(new GameData { GameRunning = false });
            Assert.Equal("game_stopped", ended[1].Reason);
            Assert.Equal(started[1].SessionId, ended[1].SessionId);
            tracker.Update(new GameData { GameRunning = false });
            tracker.EndCurrentSession("plugin_shutdown");
            Assert.Equal(2, ended.Count);

            tracker.Update(PluginHarness.Frame(0, 50, 0));
            tracker.EndCurrentSession("plugin_shutdown");
            tracker.EndCurrentSession("plugin_shutdown");
            Assert.Equal(3, ended.Count);
            Assert.Equal("plugin_shutdown", ended[2].Reason);
            Assert.Equal(started[2].SessionId, ended[2].SessionId);
        }

        [Fact]
        public void ARestartOnTheSameCarAndTrackStartsANewSessionWhoseFirstLapIsReported()
        {
            var tracker = new LapTracker();
            var started = new System.Collections.Generic.List<SessionData>();
            var ended = new System.Collections.Generic.List<SessionEndData>();
            var laps = new System.Collections.Generic.List<LapData>();
            tracker.SessionStarted += started.Add;
            tracker.SessionEnded += ended.Add;
            tracker.LapCompleted += laps.Add;

            tracker.Update(PluginHarness.Frame(0, 50, 0));
            tracker.Update(PluginHarness.Frame(1, 48, 100));
            tracker.Update(PluginHarness.Frame(2, 46, 100));
            tracker.Update(PluginHarness.Frame(0, 50, 0));
            tracker.Update(PluginHarness.Frame(1, 48, 100));

            Assert.Equal(2, Assert.Single(ended).CompletedLaps);
            Assert.Equal(2, started.Count);
            Assert.Equal(3, laps.Count);
            Assert.Equal(1, laps[2].LapNumber);
            Assert.Equal(started[1].SessionId, laps[2].SessionId);
        }
    }

    public class LapBufferTests
    {
        [Fact]
        public void DrainReturnsEnvelopesInOrderAndEmptiesTheBuffer()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nordadex-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                var buffer = new LapBuffer(Path.Combine(dir, "outbox", "outbox.ndjson"));
                Assert.Empty(buffer.DrainAll());
                buffer.Append(LapBuffer.Wrap("session", new SessionData { SessionId = "s1" }));
                buffer.Append(LapBuffer.Wrap("lap", new LapData { SessionId = "s1", LapNumber = 1 }));
                buffer.Append(LapBuffer.Wrap("session_end", new SessionEndData { SessionId = "s1" }));

                var drained = buffer.DrainAll();
                Assert.Equal(3, drained.Count);
                Assert.StartsWith("{\"kind\":\"session\",", drained[0]);
                Assert.StartsWith("{\"kind\":\"lap\",", drained[1]);
                Assert.StartsWith("{\"kind\":\"session_end\",", drained[2]);
                Assert.Empty(buffer.DrainAll());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
