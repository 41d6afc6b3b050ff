/*
 * Lets the licensing library keep its licence and trial state inside the book, each under a fixed
 * key, as a small JSON record tagged with the machine id. Write wraps the payload with the
 * machine, and Read returns it only when that tag matches this machine, so a book copied to
 * another machine brings no state with it.
 */
using System;
using Renvivo.Licensing.Client;

namespace Renvivo.KhataGST.Desktop
{
    /// <summary>
    /// The books the counter reads and writes, presented as a state anchor the
    /// licensing library can be bound to.
    ///
    /// The state is kept under one key, tagged with the machine it was written on.
    /// </summary>
    public class StoreStateAnchor : IStateAnchor
    {
        private readonly LocalStore _store;
        private readonly string _machineId;
        private readonly string _key;

        public StoreStateAnchor(LocalStore store, string machineId, string key)
        {
            _store = store;
            _machineId = machineId ?? "";
            _key = key;
        }

        public string Name => "books";

        /// <summary>
        /// Only when both the record and THIS machine are present: a record written
        /// on another machine reads as nothing.
        /// </summary>
        public string Read()
        {
            try
            {
                string raw = _store.Get(_key);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                if (!doc.RootElement.TryGetProperty("machine", out var m)) return null;
                // Example: a record written on "PC-1" with payload {"a":1} is stored as
                // {"machine":"PC-1","state":{"a":1}}; Read on "pc-1" returns {"a":1}, and on
                // "PC-2" it returns null.
                if (!string.Equals(m.GetString(), _machineId, StringComparison.OrdinalIgnoreCase)) return null;
                return doc.RootElement.TryGetProperty("state", out var s) ? s.GetRawText() : null;
            }
            catch { return null; }
        }

        /// <summary>Never throws - a store that will not accept the note is a dead drive.</summary>
        public void Write(string payload)
        {
            try
            {
                // The payload is inserted as raw JSON, not quoted, so Read can parse it back only
                // if it is itself valid JSON.
                _store.Set(_key,
                    $"{{\"machine\":{System.Text.Json.JsonSerializer.Serialize(_machineId)},\"state\":{payload}}}");
            }
            catch { }
        }
    }

    /// <summary>
    /// The same store, used as the library's trial anchor under its own key.
    /// </summary>
    public sealed class StoreTrialAnchor : StoreStateAnchor, ITrialAnchor
    {
        public StoreTrialAnchor(LocalStore store, string machineId) : base(store, machineId, "renvivo:evaluation") { }
    }
}
