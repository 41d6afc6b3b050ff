/*
 * Forwards every book read and write to the main counter as one blocking HTTP request, so a client
 * counter works on that counter's single copy instead of keeping its own. Each public method
 * builds a relative path and an optional JSON body and hands them to Call. It then picks the one
 * field it needs from the JSON answer, and a missing or wrongly typed field counts as a failed or
 * empty result. Call is the only code that touches the network, and it sets Online and LastError
 * on every round trip, so both describe the most recent request. The constructor fixes the base
 * address, timeout and pairing token that every request reuses.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Renvivo.Licensing.Domain;

namespace Renvivo.KhataGST.Desktop
{
    /// <summary>
    /// The store a *client* counter runs on: the main counter's book, reached over
    /// the LAN.
    ///
    /// It implements the same <see cref="IBookStore"/> contract the local file-backed
    /// store does, so every page, service and command keeps doing what it already
    /// did - it just reads and writes the copy on the other machine.
    ///
    /// ONE BOOK, not one per computer: every read and every write is one round trip
    /// to the main counter, so there is no separate copy to merge.
    /// </summary>
    public sealed class RemoteBookStore : IBookStore, IDisposable
    {
        /// <summary>
        /// Shared by every request and released in Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _owner;

        /// <summary>False while the owner is unreachable.</summary>
        public bool Online { get; private set; } = true;
        /// <summary>
        /// Empty after a round trip that got a reply; otherwise the plain-language reason the last
        /// call failed, which AcquireSlot and Hello pass back as their error.
        /// </summary>
        public string LastError { get; private set; } = "";

        public RemoteBookStore(string ownerAddress, string token, TimeSpan? timeout = null)
        {
            // Trimming and then adding one slash leaves the base ending in exactly one '/', so a
            // relative path such as v1/kv is appended after the last segment instead of replacing
            // it.
            _owner = ownerAddress.TrimEnd('/');
            // Eight seconds unless a timeout is passed; a longer request throws inside Call and
            // marks the store offline.
            _http = new HttpClient
            {
                BaseAddress = new Uri(_owner + "/"),
                Timeout = timeout ?? TimeSpan.FromSeconds(8)
            };
            _http.DefaultRequestHeaders.Add("X-Renvivo-Token", token ?? "");
        }

        /// <summary>
        /// Reports the owner address, since no local file backs this store.
        /// </summary>
        public string DatabasePath => _owner;

        // --------------------------- the contract -----------------------------

        public string Get(string key)
        {
            // A null key is sent as empty. The result is null when the owner is unreachable,
            // leaves out "value", or sends a value that is not a JSON string.
            JsonElement? r = Call(HttpMethod.Get, $"v1/kv?key={Uri.EscapeDataString(key ?? "")}", null);
            return r.HasValue && r.Value.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }

        /// <summary>
        /// True only when the owner answers "ok": true; an unreachable owner or any other answer
        /// gives false.
        /// </summary>
        public bool Set(string key, string value)
            => Ok(Call(HttpMethod.Put, "v1/kv", new { key, value }));

        public bool Upsert(string key, string recordId, string recordJson)
            => Ok(Call(HttpMethod.Post, "v1/kv/upsert", new { key, id = recordId, record = recordJson }));

        public bool Remove(string key, string recordId)
            => Ok(Call(HttpMethod.Post, "v1/kv/remove", new { key, id = recordId }));

        public bool IsEmpty()
        {
            // An unreachable owner or a missing flag gives false, so a book that cannot be reached
            // is never reported as empty.
            JsonElement? r = Call(HttpMethod.Get, "v1/empty", null);
            return r.HasValue
                && r.Value.TryGetProperty("empty", out var e)
                && e.ValueKind == JsonValueKind.True;
        }

        public List<string> Keys()
        {
            var keys = new List<string>();
            // An unreachable owner yields an empty list, the same as a book with no keys, and
            // Online tells the two apart; non-string entries are skipped.
            JsonElement? r = Call(HttpMethod.Get, "v1/keys", null);
            if (r is { } j && j.TryGetProperty("keys", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var k in a.EnumerateArray())
                    if (k.ValueKind == JsonValueKind.String) keys.Add(k.GetString());
            return keys;
        }

        // ------------------------ the counter's calls -------------------------

        /// <summary>
        /// Registers this counter on the main one and learns how soon it has to renew.
        /// </summary>
        public (bool Ok, string Error, int RenewWithin) AcquireSlot(string clientId, string machineName)
        {
            JsonElement? r = Call(HttpMethod.Post, "v1/slot", new { clientId, machineName });
            // With no answer, the last error comes back with the usual heartbeat interval, the same
            // default used when renewWithin is missing or not an int.
            if (r is null) return (false, LastError, CounterSlots.HeartbeatSeconds);
            bool ok = r.Value.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            string err = r.Value.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? "" : "";
            int renew = r.Value.TryGetProperty("renewWithin", out var w) && w.ValueKind == JsonValueKind.Number
                && w.TryGetInt32(out int v) ? v : CounterSlots.HeartbeatSeconds;
            return (ok, err, renew);
        }

        /// <summary>
        /// The answer is ignored, but a failure still updates Online and LastError.
        /// </summary>
        public void ReleaseSlot(string clientId)
            => Call(HttpMethod.Delete, "v1/slot", new { clientId });

        /// <summary>
        /// Checks that the counter on the other end speaks the same contract as this
        /// one, before anything is read back into them.
        ///
        /// Two counters running different releases would otherwise fail on the first
        /// read or write; catching it here says it in plain words.
        /// </summary>
        public (bool Ok, string Error) Hello()
        {
            JsonElement? r = Call(HttpMethod.Get, "v1/hello", null);
            if (r is null) return (false, LastError);

            // A missing or non-integer protocol reads as 0, so an owner that reports nothing is
            // refused with "contract 0, this one 1".
            int theirs = r.Value.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetInt32(out int v) ? v : 0;
            if (theirs != CounterServer.Protocol)
                return (false,
                    $"The main counter is running a different version of KhataGST " +
                    $"(contract {theirs}, this one {CounterServer.Protocol}). " +
                    "Update both to the same version.");
            return (true, "");
        }

        /// <summary>
        /// The main counter's licence record, or "" if it could not be reached.
        /// </summary>
        public string LicenceJson()
        {
            JsonElement? r = Call(HttpMethod.Get, "v1/licence", null);
            // The whole answer comes back as raw JSON text for the caller to parse.
            return r?.GetRawText() ?? "";
        }

        private bool Ok(JsonElement? r)
            => r.HasValue && r.Value.TryGetProperty("ok", out var o)
               && o.ValueKind == JsonValueKind.True;

        /// <summary>
        /// One round trip to the counter. Records the online state and the answer's
        /// outcome on the way out - every method above depends on it.
        /// </summary>
        private JsonElement? Call(HttpMethod method, string path, object body)
        {
            try
            {
                using var message = new HttpRequestMessage(method, path);
                if (body is not null) message.Content = JsonContent.Create(body);
                // Send blocks the calling thread for the round trip and the body read, up to the
                // timeout.
                using var response = _http.Send(message);
                string raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The other counter is up - so say so, rather than showing a red
                    // "check it is switched on" which points the wrong way.
                    Online = true;
                    LastError = "This counter is not paired with the main counter any " +
                                "more. Pair it again from Settings.";
                    return null;
                }

                // Any status other than 401 counts as a reply, error statuses included: the store
                // is marked online and any body is parsed.
                Online = true;
                LastError = "";
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // Clone detaches the element from the parsed document, so it stays readable after
                // the document is disposed. A body that is not JSON, such as a plain-text error
                // page, still came from a reachable counter.
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    return doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    LastError = $"The main counter gave an answer this one could not read ({(int)response.StatusCode}).";
                    return null;
                }
            }
            catch (Exception ex)
            {
                Online = false;
                // The base exception's message is appended so the underlying cause, such as a
                // timeout or a refused connection, is shown.
                LastError = "The main counter cannot be reached — check it is switched " +
                            "on and on the same network. (" + ex.GetBaseException().Message + ")";
                return null;
            }
        }

        public void Dispose()
        {
            // Disposal errors are swallowed, so closing the store never throws.
            try { _http.Dispose(); } catch { }
        }
    }
}
