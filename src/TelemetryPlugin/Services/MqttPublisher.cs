/*
 * Publishes QoS 0 MQTT 3.1.1 messages to one broker from a single background connection thread,
 * which reconnects with a doubling backoff after any failure. Publish keeps only the latest topic
 * and payload in a locked slot and signals an AutoResetEvent. The connection thread's pump empties
 * that slot into a PUBLISH packet, while a separate reader thread for each connection consumes
 * inbound packets so keep-alive timing can be judged. MqttEndpoint turns a URL and optional
 * credentials into the host, port, TLS choice and login used for the TCP connect and the CONNECT
 * packet. Dispose sets the stop flag and waits up to three seconds for the thread to finish.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace NordaDex.TelemetryPlugin.Services
{
    /// <summary>
    /// Minimal zero-dependency MQTT 3.1.1 client, QoS 0 publish only.
    ///
    /// Single background thread owns the socket: connect + CONNECT/CONNACK handshake, then a
    /// publish pump that multiplexes outbound publishes with keep-alive PINGREQ and inbound
    /// PINGRESP/anything, until the connection drops or the plugin disposes. Keep-alive is
    /// enforced both ways.
    /// </summary>
    public sealed class MqttPublisher : IDisposable
    {
        public enum State { Disconnected, Connecting, Connected }

        /// <summary>
        /// Sent in CONNECT. The pump sends PINGREQ after half of this (15 s) with nothing sent, and
        /// drops the connection if a ping stays unanswered for longer than the full 30 s.
        /// </summary>
        const int KeepAliveSeconds = 30;
        /// <summary>
        /// Reconnect delay starts at 2 s and doubles after each failed or dropped connection,
        /// capped at 30 s: 2, 4, 8, 16, 30, 30 seconds.
        /// </summary>
        const int MinBackoffMs = 2000;
        const int MaxBackoffMs = 30000;

        readonly MqttEndpoint _endpoint;
        readonly string _clientId;
        readonly Action<string> _log;
        readonly Thread _thread;
        /// <summary>
        /// Signalled by Publish, Dispose and the reader thread, and waited on by both the pump and
        /// the backoff loop, so any of them can cut a wait short.
        /// </summary>
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Guards the single pending slot below, which Publish fills and the pump empties. The
        /// topic acts as the marker: a null topic means no frame is waiting.
        /// </summary>
        readonly object _pendingLock = new object();
        volatile bool _stopping;
        volatile string _lastError = "";
        string _pendingTopic;
        byte[] _pendingPayload;
        bool _pendingRetain;
        volatile State _state = State.Disconnected;
        /// <summary>
        /// Counts PUBLISH packets written. It is incremented on the connection thread and read
        /// through Interlocked by SentCount.
        /// </summary>
        long _sentCount;

        public State CurrentState { get { return _state; } }
        public string LastError { get { return _lastError; } }
        public long SentCount { get { return Interlocked.Read(ref _sentCount); } }

        /// <summary>
        /// The connection thread starts here, so connecting begins on construction. A null log
        /// becomes a no-op, and a null clientId goes out as an empty string through WriteString.
        /// </summary>
        public MqttPublisher(MqttEndpoint endpoint, string clientId, Action<string> log)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            _endpoint = endpoint;
            _clientId = clientId;
            _log = log ?? delegate(string s) { };
            _thread = new Thread(Run) { IsBackground = true, Name = "NordaDex MQTT" };
            _thread.Start();
        }

        /// <summary>Non-blocking. Latest-wins: a queued-but-unsent frame is overwritten by the next
        /// one — 100Hz frames with no delivery guarantee are better served fresh than backed up.</summary>
        public void Publish(string topic, string payload, bool retain = false)
        {
            // Once Dispose has begun, frames are dropped before any encoding.
            if (_stopping) return;
            lock (_pendingLock)
            {
                _pendingTopic = topic;
                // Encoding runs on the caller's thread, so the pump only copies references while
                // holding the lock.
                _pendingPayload = Encoding.UTF8.GetBytes(payload);
                _pendingRetain = retain;
            }
            // Wakes the pump so the frame goes out without waiting for its one-second poll.
            _wake.Set();
        }

        public void Dispose()
        {
            // The flag must be set before the signal so the woken thread sees it and leaves its
            // loop, sending DISCONNECT if it is connected.
            _stopping = true;
            _wake.Set();
            _thread.Join(3000);
        }

        // ---------------------------------------------------------------------
        // Connection thread
        // ---------------------------------------------------------------------

        void Run()
        {
            // Each pass connects, handshakes and pumps until the connection ends, then waits out
            // the backoff. The backoff returns to 2 s only after a CONNACK has accepted the
            // connection.
            int backoffMs = MinBackoffMs;
            while (!_stopping)
            {
                try
                {
                    _state = State.Connecting;
                    using (var tcp = new TcpClient())
                    {
                        tcp.NoDelay = true;
                        // Bounds each blocking write to 10 s; a stuck write throws out of the pump
                        // and leads to a reconnect.
                        tcp.SendTimeout = 10000;
                        if (!tcp.ConnectAsync(_endpoint.Host, _endpoint.Port).Wait(10000))
                            throw new IOException("connect timed out");
                        using (var stream = OpenStream(tcp))
                        {
                            Handshake(stream);
                            _state = State.Connected;
                            _lastError = "";
                            backoffMs = MinBackoffMs;
                            _log(string.Format("MQTT connected to {0}", _endpoint));
                            PumpUntilClosed(stream);
                        }
                    }
                }
                catch (Exception ex) when (!_stopping)
                {
                    // AggregateException at the Wait() boundary: surface the real cause, not
                    // "socket Task was cancelled" wrapper noise.
                    var cause = ex as AggregateException;
                    var msg = (cause != null ? cause.GetBaseException() : ex).Message;
                    _lastError = msg;
                    _log(string.Format("MQTT connection to {0} failed: {1}; retrying in {2}s",
                        _endpoint, msg, backoffMs / 1000));
                }
                catch (Exception) { }
                // Reached after every exit from the try, including errors thrown during shutdown,
                // which the second catch swallows without logging.
                _state = State.Disconnected;
                if (_stopping) break;
                // Waiting on _wake lets Dispose cut the backoff short; a Publish call also wakes
                // it, and the wait goes on until the backoff has passed.
                var retryAt = DateTime.UtcNow.AddMilliseconds(backoffMs);
                int leftMs;
                while (!_stopping && (leftMs = (int)(retryAt - DateTime.UtcNow).TotalMilliseconds) > 0) _wake.WaitOne(leftMs);
                // Doubling happens after the wait, so the delay just waited is the one that was
                // logged. Example: 16000 doubles to 32000 and is capped at 30000.
                backoffMs = Math.Min(backoffMs * 2, MaxBackoffMs);
            }
        }

        /// <summary>
        /// With TLS, the SslStream owns the network stream, so disposing it closes both. The URL's
        /// host is the name the server certificate is checked against, and revocation checking is
        /// on.
        /// </summary>
        Stream OpenStream(TcpClient tcp)
        {
            Stream stream = tcp.GetStream();
            if (!_endpoint.UseTls) return stream;
            var ssl = new SslStream(stream, false);
            // .None defers to the OS policy.
            ssl.AuthenticateAsClient(_endpoint.Host, null, SslProtocols.None, true);
            return ssl;
        }

        /// <summary>
        /// Sends CONNECT and blocks up to 10 s for the first reply. Anything other than an
        /// accepting CONNACK throws, so Run logs it and backs off without entering the pump.
        /// </summary>
        void Handshake(Stream stream)
        {
            WritePacket(stream, 0x10, BuildConnect());
            stream.ReadTimeout = 10000;
            var packet = ReadPacket(stream);
            // CONNACK body: [session-present flags, return code]
            if (packet.Type != 0x20 || packet.Body.Length < 2)
                throw new IOException(string.Format("unexpected packet 0x{0:X2} instead of CONNACK", packet.Type));
            // Return codes 1 to 5 get a readable reason from ConnackReason; other codes are
            // reported by number.
            if (packet.Body[1] != 0)
                throw new IOException("broker refused connection: " + ConnackReason(packet.Body[1]));
        }

        /// <summary>
        /// Runs on the connection thread until shutdown or connection loss. It returns normally
        /// only when stopping and throws otherwise, so Run handles a drop like any other failure.
        /// </summary>
        void PumpUntilClosed(Stream stream)
        {
            // Dedicated reader: dies 1:1 with the connection so no orphaned blocking reads.
            var closed = new ManualResetEventSlim(false);
            // Shared with the reader thread through Interlocked. It starts at the connect time so
            // no ping looks overdue right after connecting.
            long lastInboundTicks = DateTime.UtcNow.Ticks;
            // The reader must block without a limit between packets, because liveness is judged by
            // the keep-alive check rather than by read timeouts.
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
            var reader = new Thread(() =>
            {
                try
                {
                    while (!_stopping)
                    {
                        ReadPacket(stream); // PINGRESP etc — nothing else arrives at QoS 0
                        Interlocked.Exchange(ref lastInboundTicks, DateTime.UtcNow.Ticks);
                    }
                }
                catch (Exception) { }
                finally
                {
                    closed.Set();
                    try { _wake.Set(); } catch (Exception) { } // unpark the pump's WaitOne now
                }
            }) { IsBackground = true, Name = "NordaDex MQTT reader" };
            reader.Start();

            var lastSend = DateTime.UtcNow;
            var pingSent = DateTime.MinValue;
            try
            {
                // The one-second bound on the wait means keep-alive checks run even when nothing
                // is published.
                while (!_stopping && !closed.IsSet)
                {
                    _wake.WaitOne(1000);
                    if (_stopping || closed.IsSet) break;

                    byte[] payload;
                    string topic;
                    bool retain;
                    // The slot is read and cleared in one lock, so each frame is written at most
                    // once. A Publish that arrives during the write fills the slot for the next
                    // pass.
                    lock (_pendingLock)
                    {
                        topic = _pendingTopic;
                        payload = _pendingPayload;
                        retain = _pendingRetain;
                        _pendingTopic = null;
                        _pendingPayload = null;
                    }
                    if (topic != null)
                    {
                        WritePacket(stream, (byte)(0x30 | (retain ? 0x01 : 0x00)), BuildPublish(topic, payload));
                        Interlocked.Increment(ref _sentCount);
                        lastSend = DateTime.UtcNow;
                    }

                    var now = DateTime.UtcNow;
                    var lastIn = new DateTime(Interlocked.Read(ref lastInboundTicks), DateTimeKind.Utc);
                    // pingSent later than the last inbound packet means a PINGREQ is outstanding,
                    // and any inbound packet counts as its answer. Example: ping at 0 s with
                    // nothing received by 30.1 s drops the connection.
                    if (pingSent > lastIn)
                    {
                        if ((now - pingSent).TotalSeconds > KeepAliveSeconds)
                            throw new IOException("keep-alive timed out");
                    }
                    else if ((now - lastSend).TotalSeconds >= KeepAliveSeconds / 2.0)
                    {
                        // Sent only after 15 s with no outbound packet. Moving lastSend as well
                        // keeps pings at least 15 s apart.
                        WritePacket(stream, 0xC0, new byte[0]); // PINGREQ
                        pingSent = now;
                        lastSend = now;
                    }
                }
                // DISCONNECT is best effort during shutdown. Otherwise the loop ended because the
                // reader saw the stream close.
                if (_stopping)
                {
                    try { WritePacket(stream, 0xE0, new byte[0]); } catch (Exception) { } // DISCONNECT
                }
                else
                {
                    throw new IOException("connection closed by broker");
                }
            }
            finally
            {
                try { stream.Dispose(); } catch (Exception) { } // unblocks the reader
                // Waits up to 2 s for the reader to finish before the event it sets is disposed.
                reader.Join(MinBackoffMs);
                closed.Dispose();
            }
        }

        // ---------------------------------------------------------------------
        // Packet encoding (MQTT 3.1.1)
        // ---------------------------------------------------------------------

        byte[] BuildConnect()
        {
            // Example of the connect flags: with both username and password set, flags become 0x02
            // | 0x80 | 0x40 = 0xC2; a username alone gives 0x82.
            using (var body = new MemoryStream())
            {
                WriteString(body, "MQTT");
                body.WriteByte(0x04); // protocol level 4 = 3.1.1
                byte flags = 0x02;    // clean session
                // Username flag 0x80, password flag 0x40; each field is written below only when
                // its flag is set, keeping order. MQTT 3.1.1 allows no password without a username.
                bool hasUsername = !string.IsNullOrEmpty(_endpoint.Username);
                bool hasPassword = hasUsername && !string.IsNullOrEmpty(_endpoint.Password);
                if (hasUsername) flags |= 0x80;
                if (hasPassword) flags |= 0x40;
                body.WriteByte(flags);
                body.WriteByte(0x00); // keep-alive MSB (0)
                // 30 fits in the low byte, so the two keep-alive bytes are 0x00 0x1E.
                body.WriteByte((byte)KeepAliveSeconds);
                WriteString(body, _clientId);
                if (hasUsername) WriteString(body, _endpoint.Username);
                if (hasPassword) WriteString(body, _endpoint.Password);
                return body.ToArray();
            }
        }

        /// <summary>
        /// The body is the length-prefixed topic followed by the raw payload bytes. The retain bit
        /// and QoS 0 live in the header byte the caller passes to WritePacket.
        /// </summary>
        static byte[] BuildPublish(string topic, byte[] payload)
        {
            using (var body = new MemoryStream())
            {
                WriteString(body, topic);
                // QoS 0: no packet identifier.
                body.Write(payload, 0, payload.Length);
                return body.ToArray();
            }
        }

        /// <summary>
        /// Writes a two-byte big-endian length followed by the UTF-8 bytes, with null written as an
        /// empty string. Example: "MQTT" becomes 00 04 4D 51 54 54.
        /// </summary>
        static void WriteString(Stream s, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > 65535) throw new ArgumentException("MQTT string too long");
            s.WriteByte((byte)(bytes.Length >> 8));
            s.WriteByte((byte)(bytes.Length & 0xFF));
            s.Write(bytes, 0, bytes.Length);
        }

        static void WritePacket(Stream s, byte header, byte[] body)
        {
            // Builds header, length and body in one buffer and writes it with a single Write. The
            // 5 extra bytes cover the header plus up to four length bytes.
            using (var packet = new MemoryStream(body.Length + 5))
            {
                packet.WriteByte(header);
                int remaining = body.Length;
                do
                {
                    // Encodes the length as 7 bits per byte, low group first, with the high bit
                    // meaning more bytes follow. Example: 321 gives 321 % 128 = 65 with 2 left, so
                    // the bytes are 0xC1 then 0x02.
                    byte b = (byte)(remaining % 128);
                    remaining /= 128;
                    if (remaining > 0) b |= 0x80;
                    packet.WriteByte(b);
                } while (remaining > 0);
                packet.Write(body, 0, body.Length);
                byte[] bytes = packet.ToArray();
                s.Write(bytes, 0, bytes.Length);
                s.Flush();
            }
        }

        /// <summary>
        /// Returns only the high-nibble packet type, with flag bits masked off. The length is
        /// decoded the way WritePacket encodes it, so 0xC1 0x02 reads back as 65 + 2*128 = 321.
        /// </summary>
        static (byte Type, byte[] Body) ReadPacket(Stream s)
        {
            byte header = ReadByte(s);
            // Variable byte integer, up to 4 bytes per the spec.
            int remaining = 0, multiplier = 1;
            for (int i = 0; ; i++)
            {
                if (i == 4) throw new IOException("malformed remaining length");
                byte b = ReadByte(s);
                remaining += (b & 127) * multiplier;
                if ((b & 0x80) == 0) break;
                multiplier *= 128;
            }
            var body = new byte[remaining];
            int got = 0;
            // Read may return fewer bytes than requested, so the loop runs until the body is full;
            // a zero read means the peer closed the connection.
            while (got < remaining)
            {
                int n = s.Read(body, got, remaining - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
            return ((byte)(header & 0xF0), body);
        }

        /// <summary>
        /// Turns end of stream (-1) into an exception, so callers never get a truncated packet.
        /// </summary>
        static byte ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        static string ConnackReason(byte code)
        {
            switch (code)
            {
                case 1: return "unacceptable protocol version";
                case 2: return "client id rejected";
                case 3: return "server unavailable";
                case 4: return "bad username or password";
                case 5: return "not authorized";
                default: return string.Format("code {0}", code);
            }
        }
    }

    /// <summary>A parsed mqtt:// / mqtts:// URL. Plain TCP stays plain TCP — TLS is the scheme's job.</summary>
    public sealed class MqttEndpoint
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool UseTls { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        /// <summary>Returns null when the url can't be used.</summary>
        public static MqttEndpoint Parse(string url, string username = null, string password = null)
        {
            // Blank input yields null rather than an exception.
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "mqtt://" + url.Trim();
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
                return null;
            bool tls;
            // The scheme decides TLS, and any scheme outside these lists makes the URL unusable.
            switch (uri.Scheme.ToLowerInvariant())
            {
                case "mqtt":
                case "tcp":
                    tls = false;
                    break;
                case "mqtts":
                case "ssl":
                case "tls":
                case "mqtt+ssl":
                    tls = true;
                    break;
                default:
                    return null;
            }
            string u = null, p = null;
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                var parts = uri.UserInfo.Split(new[] { ':' }, 2);
                u = Uri.UnescapeDataString(parts[0]);
                if (parts.Length > 1) p = Uri.UnescapeDataString(parts[1]);
            }
            // Non-empty username or password arguments take precedence over the URL's. With no
            // port in the URL, the port is 1883, or 8883 with TLS.
            return new MqttEndpoint
            {
                Host = uri.Host,
                Port = uri.IsDefaultPort || uri.Port <= 0 ? (tls ? 8883 : 1883) : uri.Port,
                UseTls = tls,
                Username = string.IsNullOrEmpty(username) ? u : username,
                Password = string.IsNullOrEmpty(password) ? p : password,
            };
        }

        /// <summary>
        /// Used in log lines; the username and password are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}://{1}:{2}", UseTls ? "mqtts" : "mqtt", Host, Port);
        }
    }
}
