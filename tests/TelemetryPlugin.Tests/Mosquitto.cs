/*
 * Runs a real mosquitto broker for one test on a free loopback port, configured through a
 * temporary file, and the constructor returns only once the port accepts TCP connections.
 * Subscribe starts a mosquitto_sub client with verbose and debug output and waits for the broker's
 * acknowledgement. After that it queues each message line. Every process started goes into one
 * list, so Dispose kills the broker and all subscribers together and then deletes the config file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NordaDex.Stubs.Api;
using Xunit;

namespace NordaDex.TelemetryPlugin.Tests
{
    /// <summary>A real mosquitto broker of the test's own on a free loopback port, with mosquitto_sub subscribers.</summary>
    public sealed class Mosquitto : IDisposable
    {
        private readonly string _configPath = Path.GetTempFileName();
        private readonly List<Process> _processes = new List<Process>();

        public int Port { get; } = ApiServer.FreePort();
        public string Url => "mqtt://127.0.0.1:" + Port;

        public Mosquitto(bool allowAnonymous = true)
        {
            File.WriteAllText(_configPath, "listener " + Port + " 127.0.0.1\n"
                + "allow_anonymous " + (allowAnonymous ? "true" : "false") + "\npersistence false\nlog_dest none\n");
            // Uses the usual install path when it exists, else leaves the lookup of mosquitto to
            // PATH.
            Start(File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto", "-c " + _configPath);
            PluginHarness.WaitFor(Listening, "mosquitto on port " + Port);
        }

        /// <summary>"topic payload" lines of the messages on the filter, from when the subscription stands.</summary>
        public ConcurrentQueue<string> Subscribe(string topicFilter)
        {
            var messages = new ConcurrentQueue<string>();
            var subscribed = new ManualResetEventSlim();
            // Line-buffered, or the debug line that tells of the subscription waits in a buffer.
            var subscriber = Start("stdbuf", "-oL mosquitto_sub -h 127.0.0.1 -p " + Port + " -t " + topicFilter + " -v -d", redirect: true);
            subscriber.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null) return;
                if (e.Data.Contains("received SUBACK")) subscribed.Set();
                else if (!e.Data.StartsWith("Client ") && !e.Data.StartsWith("Subscribed ")) messages.Enqueue(e.Data);
            };
            subscriber.BeginOutputReadLine();
            // Fails the test if the broker has not acknowledged the subscription within 10 s.
            Assert.True(subscribed.Wait(TimeSpan.FromSeconds(10)), "mosquitto_sub did not subscribe");
            return messages;
        }

        private Process Start(string program, string arguments, bool redirect = false)
        {
            // UseShellExecute must be false for output to be redirected; only subscribers
            // redirect, so the broker's output goes to the console.
            var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
            });
            _processes.Add(process);
            return process;
        }

        private bool Listening()
        {
            try
            {
                // Any completed connect means mosquitto is listening; a refused one throws
                // SocketException and yields false, so WaitFor polls again.
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                try { process.Kill(); }
                catch (InvalidOperationException) { } // already gone
                // Bounds the wait for each killed process to 5 s, so Dispose cannot hang on one
                // that does not exit.
                process.WaitForExit(5000);
            }
            File.Delete(_configPath);
        }
    }
}
