/*
 * Serves a small HTTP/1.1 JSON service over raw TCP so other counter computers can reach the local
 * books. Start binds the listener and runs an accept loop on a long-running task. Each accepted
 * connection gets its own ServeAsync task with a 30-second budget: it parses one request, checks
 * the shared token, routes by path to LocalStore or CounterSlots, and writes one reply before
 * closing. Every reply says Connection: close, so a connection carries exactly one request.
 * Dispose ends the loop by clearing the running flag, cancelling and stopping the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Renvivo.Licensing.Domain;

namespace Renvivo.KhataGST.Desktop;

public sealed class CounterServer : IDisposable
{
    /// <summary>
    /// Reported by /v1/hello so a connecting counter can check that both sides speak the same
    /// protocol number.
    /// </summary>
    public const int Protocol = 1;
    /// <summary>
    /// Limits on the request head and body; going over either makes parsing return null, and the
    /// client gets a 400.
    /// </summary>
    const int MaxHeaderBytes = 16 * 1024;
    const int MaxBodyBytes = 64 * 1024 * 1024;

    readonly LocalStore _store;
    readonly CounterSlots _slots;
    /// <summary>
    /// Read on every slot request, so a change in the allowed extra users takes effect without
    /// restarting the server.
    /// </summary>
    readonly Func<int> _extraUsers;
    /// <summary>
    /// Called on every /v1/licence request; its string goes out as the body unchanged, with blank
    /// becoming {} in WriteResponseAsync.
    /// </summary>
    readonly Func<string> _licenceJson;
    readonly string _token;
    readonly TcpListener _listener;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because Dispose clears it on another thread while LoopAsync keeps checking it.
    /// </summary>
    volatile bool _running;

    public int Port { get; }
    public bool IsRunning => _running;
    /// <summary>
    /// The listener binds IPAddress.Any, so this normally reports the any-address rather than a
    /// specific network card.
    /// </summary>
    public IPAddress? BoundAddress => (_listener.LocalEndpoint as IPEndPoint)?.Address;

    /// <summary>
    /// store and slots are required, while a null extraUsers, token or licenceJson falls back to
    /// zero, an empty string or an empty string. The listener is created here but not bound until
    /// Start.
    /// </summary>
    public CounterServer(LocalStore store, CounterSlots slots, Func<int> extraUsers,
        string token, int port, Func<string>? licenceJson = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _extraUsers = extraUsers ?? (() => 0);
        _licenceJson = licenceJson ?? (() => "");
        _token = token ?? "";
        Port = port;
        _listener = new TcpListener(IPAddress.Any, port);
    }

    /// <summary>
    /// Returns an empty string on success, otherwise a message meant for the user. Port-in-use gets
    /// its own wording because it is the common failure.
    /// </summary>
    public string Start()
    {
        try { _listener.Start(); }
        catch (SocketException ex)
        {
            return ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"another program is already using port {Port} on this computer. " +
                  "Close it, or ask your computer person to give KhataGST a different port."
                : "could not open the counter connection: " + ex.Message;
        }
        _running = true;
        _cts = new CancellationTokenSource();

        try
        {
            // Raises the pool's minimum worker count to at least four per processor, so a burst of
            // connections does not wait on the pool's gradual thread injection. For example, on 8
            // cores the minimum becomes 32 if it was lower. Failures are ignored because this only
            // tunes the pool.
            ThreadPool.GetMinThreads(out var worker, out var iocp);
            var want = Math.Max(worker, Environment.ProcessorCount * 4);
            if (want > worker) ThreadPool.SetMinThreads(want, iocp);
        }
        catch { }

        // The accept loop runs on a dedicated long-running task whose handle is discarded, so
        // errors end the loop instead of reaching Start's caller.
        _ = Task.Factory.StartNew(() => LoopAsync(_cts.Token), _cts.Token,
            TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
        return "";
    }

    async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _running)
        {
            TcpClient client;
            // No token is passed to the accept call, so the loop ends only when Dispose clears the
            // running flag and stops the listener, the pending accept throws, and the catch breaks
            // out. A socket error while the server is still running, such as a client resetting
            // during the handshake, only skips that connection.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (SocketException) when (_running) { continue; }
            catch { break; }
            // Not awaited, so a slow client never holds up the next accept.
            _ = ServeAsync(client);
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var stream = client.GetStream();
                // One 30-second budget covers reading, handling and replying. When it fires, the
                // pending I/O is cancelled and the exception is swallowed below, which just closes
                // the connection.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var req = await ReadRequestAsync(new SocketReader(stream), _token, cts.Token);
                // A malformed, oversized or truncated request comes back as null and gets a 400.
                if (req is null)
                {
                    await WriteAsync(stream, 400, "{\"ok\":false,\"error\":\"bad request\"}", cts.Token);
                    return;
                }
                await HandleAsync(stream, req, cts.Token);
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads the head byte by byte up to the blank line, then a paired caller's body, through
    /// the same SocketReader. Bytes buffered past the head therefore stay available for the body.
    /// </summary>
    static async Task<Req?> ReadRequestAsync(SocketReader reader, string token, CancellationToken ct)
    {
        var head = new MemoryStream();
        int match = 0;
        while (match < 4)
        {
            int b = await reader.ReadByteAsync(ct);
            if (b < 0) return null;
            // Checked before writing, so the head, including its final CRLFCRLF, may be at most
            // MaxHeaderBytes long.
            if (head.Length >= MaxHeaderBytes) return null;
            head.WriteByte((byte)b);
            // match counts how far into \r\n\r\n the input has got: even counts expect \r and odd
            // counts expect \n. A stray \r restarts at 1, so \r\r\n\r\n still ends the head. For
            // example, the bytes \r \n \r x give 1, 2, 3, 0.
            match = (b == (match % 2 == 0 ? '\r' : '\n')) ? match + 1 : (b == '\r' ? 1 : 0);
        }

        // The terminator leaves trailing empty strings after the split; the header loop stops at
        // the first empty line.
        var lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n");
        if (lines.Length == 0) return null;
        // The request line must have exactly three space-separated parts, an HTTP/ version, and a
        // target starting with '/'. Absolute-form targets are therefore refused.
        var first = lines[0].Split(' ');
        if (first.Length != 3) return null;
        if (!first[2].StartsWith("HTTP/", StringComparison.Ordinal)) return null;
        if (first[1].Length == 0 || first[1][0] != '/') return null;

        var req = new Req { Method = first[0] };
        var target = first[1];
        int q = target.IndexOf('?');
        // Only the path picks the route; the query is kept raw and decoded per key in QueryValue.
        req.Path = q < 0 ? target : target[..q];
        req.Query = q < 0 ? "" : target[(q + 1)..];

        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0) break;
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            // A repeated header overwrites the earlier one, and lines with no colon or an empty
            // name are skipped. Lookups ignore case through the dictionary's comparer.
            req.Headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // An unpaired caller's body is never read or allocated; HandleAsync answers it with 401.
        if (!string.Equals(req.Header("X-Renvivo-Token"), token, StringComparison.Ordinal)) return req;

        // Chunked encoding wins when a request sends both it and Content-Length.
        if (string.Equals(req.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
        {
            var chunked = await ReadChunkedAsync(reader, ct);
            if (chunked is null) return null;
            req.Body = chunked;
            return req;
        }

        // A missing, unparsable, zero or negative Content-Length means no body, and Body stays
        // empty.
        if (int.TryParse(req.Header("Content-Length"), out var length) && length > 0)
        {
            if (length > MaxBodyBytes) return null;
            var buf = new byte[length];
            if (!await reader.ReadExactlyAsync(buf, length, ct)) return null;
            req.Body = Encoding.UTF8.GetString(buf);
        }
        return req;
    }

    /// <summary>
    /// Decodes a chunked body. Each chunk is a hex size line (anything after ';' is dropped), the
    /// data, then a line ending. A zero size ends the data, after which trailer lines are read and
    /// thrown away up to the blank line. For example, a size line of 1a;x=y means 26 bytes.
    /// </summary>
    static async Task<string?> ReadChunkedAsync(SocketReader reader, CancellationToken ct)
    {
        var ms = new MemoryStream();
        for (;;)
        {
            var sizeLine = await reader.ReadLineAsync(256, ct);
            if (sizeLine is null) return null;

            int semi = sizeLine.IndexOf(';');
            if (semi >= 0) sizeLine = sizeLine[..semi];

            if (!int.TryParse(sizeLine.Trim(),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int chunkLen) || chunkLen < 0)
                return null;

            if (chunkLen == 0) break;

            // The running total is checked before each chunk is allocated, so a body over 64 MiB
            // is refused before its data is read.
            if (ms.Length + chunkLen > MaxBodyBytes) return null;

            var chunk = new byte[chunkLen];
            if (!await reader.ReadExactlyAsync(chunk, chunkLen, ct)) return null;
            ms.Write(chunk, 0, chunkLen);

            // Consumes the line ending after the chunk data. Its content is not checked; it only
            // has to be a line of at most 8 bytes.
            var crlf = await reader.ReadLineAsync(8, ct);
            if (crlf is null) return null;
        }

        for (;;)
        {
            var trailer = await reader.ReadLineAsync(256, ct);
            if (trailer is null) return null;
            if (trailer.Length == 0) break;
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    static string ReasonFor(int status) => status switch
    {
        200 => "OK", 400 => "Bad Request", 401 => "Unauthorized",
        404 => "Not Found", 500 => "Internal Server Error", _ => "OK"
    };

    /// <summary>
    /// A blank json becomes {}, so the body is never empty. Content-Length counts UTF-8 bytes, not
    /// characters. Write failures are swallowed because the client may already have gone.
    /// </summary>
    static async Task WriteResponseAsync(Stream stream, int status, string json, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {ReasonFor(status)}\r\n" +
            $"Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            $"Connection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(head, ct);
            await stream.WriteAsync(body, ct);
            await stream.FlushAsync(ct);
        }
        catch { }
    }

    /// <summary>
    /// The token is checked first, so an unpaired caller gets 401 on every path, unknown ones
    /// included. Any exception from the store or the slots becomes a 500 carrying the exception
    /// message.
    /// </summary>
    async Task HandleAsync(Stream stream, Req req, CancellationToken ct)
    {
        var path = req.Path;

        // Ordinal, case-sensitive comparison with the pairing token; a missing header reads as an
        // empty string.
        if (!string.Equals(req.Header("X-Renvivo-Token"), _token, StringComparison.Ordinal))
        {
            await WriteAsync(stream, 401, new { ok = false, error = "not paired with this counter" }, ct);
            return;
        }

        try
        {
            // Routes match the path exactly and ignore the method, except where a branch checks
            // it.
            switch (path)
            {
                case "/v1/hello":
                    await WriteAsync(stream, 200, new { ok = true, protocol = Protocol,
                        books = Path.GetFileName(_store.DataFolder) }, ct);
                    break;

                case "/v1/licence":
                    await WriteRawAsync(stream, 200, _licenceJson(), ct);
                    break;

                case "/v1/slot":
                {
                    // A missing or invalid JSON body gives a default element, so Str returns empty
                    // strings and the slot calls get empty ids rather than failing.
                    var body = ReadBody(req);
                    var client = Str(body, "clientId");
                    // DELETE releases the caller's slot. Any other method asks for one, passing
                    // the current extra-user allowance.
                    if (req.Method == "DELETE")
                    {
                        _slots.Release(client);
                        await WriteAsync(stream, 200, new { ok = true }, ct);
                        break;
                    }
                    var r = _slots.Acquire(client, Str(body, "machineName"), _extraUsers());
                    // Only each holder's machine name and slot id are sent, and default
                    // serialization keeps the casing MachineName and SlotId.
                    await WriteAsync(stream, 200, new
                    {
                        ok = r.Ok, slotId = r.SlotId, renewWithin = r.RenewWithin, error = r.Reason,
                        holders = new List<SlotHolder>(r.Holders).ConvertAll(h => new { h.MachineName, h.SlotId })
                    }, ct);
                    break;
                }

                case "/v1/kv":
                    // GET takes the key from the query string; every other method writes the key
                    // and value taken from the JSON body.
                    if (req.Method == "GET")
                    {
                        var key = req.QueryValue("key");
                        await WriteAsync(stream, 200, new { ok = true, value = _store.Get(key) }, ct);
                    }
                    else
                    {
                        var body = ReadBody(req);
                        await WriteAsync(stream, 200, new { ok = _store.Set(Str(body, "key"), Str(body, "value")) }, ct);
                    }
                    break;

                case "/v1/kv/upsert":
                {
                    var body = ReadBody(req);
                    await WriteAsync(stream, 200, new
                    {
                        ok = _store.Upsert(Str(body, "key"), Str(body, "id"), Str(body, "record"))
                    }, ct);
                    break;
                }

                case "/v1/kv/remove":
                {
                    var body = ReadBody(req);
                    await WriteAsync(stream, 200, new
                    {
                        ok = _store.Remove(Str(body, "key"), Str(body, "id"))
                    }, ct);
                    break;
                }

                case "/v1/keys":
                    await WriteAsync(stream, 200, new { ok = true, keys = _store.Keys() }, ct);
                    break;

                case "/v1/empty":
                    await WriteAsync(stream, 200, new { ok = true, empty = _store.IsEmpty() }, ct);
                    break;

                default:
                    await WriteAsync(stream, 404, new { ok = false, error = "no such route" }, ct);
                    break;
            }
        }
        catch (Exception ex)
        {
            await WriteAsync(stream, 500, new { ok = false, error = ex.Message }, ct);
        }
    }

    /// <summary>
    /// Clone detaches the root element from its JsonDocument, so the returned element stays usable
    /// once the document is disposed.
    /// </summary>
    static JsonElement ReadBody(Req req)
    {
        if (string.IsNullOrWhiteSpace(req.Body)) return default;
        try { using var doc = JsonDocument.Parse(req.Body); return doc.RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Returns an empty string for a body that is not an object, a missing property, or a value
    /// that is not a string. For example, {"key":5} gives an empty key.
    /// </summary>
    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static Task WriteRawAsync(Stream stream, int status, string json, CancellationToken ct)
        => WriteResponseAsync(stream, status, json, ct);

    /// <summary>
    /// A string body is sent unchanged. Anything else is serialized with default System.Text.Json
    /// options, so property names keep their C# casing.
    /// </summary>
    static Task WriteAsync(Stream stream, int status, object body, CancellationToken ct)
        => WriteResponseAsync(stream, status,
                              body as string ?? JsonSerializer.Serialize(body), ct);

    /// <summary>
    /// Clearing _running and cancelling stop the loop from going round again, and stopping the
    /// listener makes the pending accept throw so the loop exits. Connections already open are left
    /// to finish or hit their own 30-second budget.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        try { _cts?.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
    }

    sealed class Req
    {
        public string Method = "";
        public string Path = "";
        public string Query = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : "";

        /// <summary>
        /// Returns the decoded value of the first parameter whose decoded key matches; '+' becomes
        /// a space only in the value. A key without '=' or a key not present gives an empty string.
        /// For example, key=a%2Fb+c gives a/b c.
        /// </summary>
        public string QueryValue(string name)
        {
            foreach (var pair in Query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(i < 0 ? pair : pair[..i]);
                if (!string.Equals(key, name, StringComparison.Ordinal)) continue;
                return i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
            }
            return "";
        }
    }

    /// <summary>
    /// Buffers up to 16 KiB from the stream, so the head can be read one byte at a time without a
    /// socket read per byte. _pos to _len is the part not yet consumed.
    /// </summary>
    sealed class SocketReader
    {
        readonly Stream _s;
        readonly byte[] _buf = new byte[16 * 1024];
        int _pos, _len;

        public SocketReader(Stream s) => _s = s;

        async Task<bool> FillAsync(CancellationToken ct)
        {
            // Refilled only once the buffer is drained; a zero-length read means the peer closed,
            // which shows up as -1 or false to callers.
            _pos = 0;
            _len = await _s.ReadAsync(_buf.AsMemory(0, _buf.Length), ct);
            return _len > 0;
        }

        public async Task<int> ReadByteAsync(CancellationToken ct)
        {
            if (_pos >= _len && !await FillAsync(ct)) return -1;
            return _buf[_pos++];
        }

        public async Task<bool> ReadExactlyAsync(byte[] target, int count, CancellationToken ct)
        {
            int got = 0;
            while (got < count)
            {
                if (_pos >= _len && !await FillAsync(ct)) return false;
                // Buffered bytes are used first, so a body that arrived in the same read as the
                // head is not lost.
                int take = Math.Min(count - got, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, target, got, take);
                _pos += take;
                got += take;
            }
            return true;
        }

        /// <summary>
        /// Reads up to \n and returns null at end of stream or once more than max bytes have built
        /// up. For example, with max 8 a nine-byte line is refused.
        /// </summary>
        public async Task<string?> ReadLineAsync(int max, CancellationToken ct)
        {
            var sb = new MemoryStream();
            while (true)
            {
                int b = await ReadByteAsync(ct);
                if (b < 0) return null;
                if (b == '\n') break;
                // Every \r is dropped, not only the one right before \n.
                if (b != '\r') sb.WriteByte((byte)b);
                if (sb.Length > max) return null;
            }
            return Encoding.ASCII.GetString(sb.ToArray());
        }
    }
}
