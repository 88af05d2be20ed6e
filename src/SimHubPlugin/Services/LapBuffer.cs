/*
 * Persists outbound envelopes in a newline-delimited file so they can be sent later: Wrap builds
 * the JSON envelope, Append adds it as one line, and DrainAll returns every stored line and
 * removes the file. One lock serializes Append and DrainAll within this instance.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace NordaDex.SimHubPlugin.Services
{
    /// <summary>
    /// File-backed buffer of outbound items. Each line is a full
    /// { "kind": ..., "payload": { ... } } envelope.
    /// </summary>
    public class LapBuffer
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public LapBuffer(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
        }

        public void Append(string envelopeJson)
        {
            lock (_lock)
            {
                // The trailing newline keeps each envelope on its own line for ReadAllLines, which
                // works because Wrap's unindented JsonConvert output contains no raw line breaks.
                File.AppendAllText(_path, envelopeJson + "\n");
            }
        }

        /// <summary>Returns all buffered envelopes in order and clears the buffer.</summary>
        public List<string> DrainAll()
        {
            lock (_lock)
            {
                if (!File.Exists(_path))
                {
                    return new List<string>();
                }

                var lines = new List<string>(File.ReadAllLines(_path));
                // Deleting inside the same lock means an Append waiting on it writes to a fresh
                // file, so no line falls between the read and the delete.
                File.Delete(_path);
                return lines;
            }
        }

        public static string Wrap(string kind, object payload)
        {
            var envelope = new
            {
                kind = kind,
                payload = payload,
            };
            return JsonConvert.SerializeObject(envelope);
        }
    }
}
