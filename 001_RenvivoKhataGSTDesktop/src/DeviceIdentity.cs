/*
 * Gives this installation a short random id that stays the same as long as it runs on the same
 * machine. The id is kept in device.json next to a tag built from machine fingerprint hashes. When
 * the stored tag differs, as after the folder is copied to another computer, a new id is written
 * and the old one kept as Previous. The result is cached for the process under a lock until Forget
 * clears it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvivo.Licensing.Client;

namespace Renvivo.KhataGST.Desktop;

internal static class DeviceIdentity
{
    const string FileName = "device.json";

    static readonly object Gate = new();
    static string? _cached;
    /// <summary>
    /// Computed once per process and left alone by Forget, so only the id is re-resolved.
    /// </summary>
    static string? _machineTag;

    public static string Current(string configDir)
    {
        lock (Gate)
        {
            if (_cached is not null) return _cached;
            _cached = Resolve(configDir);
            return _cached;
        }
    }

    /// <summary>
    /// The next Current call reads device.json again, or writes a new id if the tag no longer
    /// matches.
    /// </summary>
    internal static void Forget()
    {
        lock (Gate) _cached = null;
    }

    static string Resolve(string configDir)
    {
        var tag = MachineTag();
        try
        {
            var file = Path.Combine(configDir, FileName);
            var record = Read(file);
            if (record is not null && !string.IsNullOrWhiteSpace(record.Id)
                && string.Equals(record.Machine, tag, StringComparison.OrdinalIgnoreCase))
                return record.Id;

            var id = NewId();
            // Created uses local time, and Previous holds the id being replaced, which is null on
            // a first run.
            Write(file, new Record(id, tag, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                record?.Id));
            return id;
        }
        catch
        {
            // When the file cannot be read or written, a new id is still returned. Current caches
            // it for this process, but it is not stored, so the next process gets a different one.
            return NewId();
        }
    }

    static Record? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<Record>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    static void Write(string path, Record r)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a temporary file and then moves it over the real one, so a crash mid-write
        // leaves the old file whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(r, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
        File.Move(tmp, path, overwrite: true);
    }

    static string MachineTag()
    {
        if (_machineTag is not null) return _machineTag;
        try
        {
            _machineTag = MachineFingerprint.ShortId(
                MachineFingerprint.Hashes(MachineFingerprint.Collect(), "device-identity"));
        }
        catch { _machineTag = "unknown"; }
        return _machineTag;
    }

    /// <summary>
    /// Six random bytes written as 12 lowercase hex characters.
    /// </summary>
    static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    sealed record Record(string Id, string Machine, string Created, string? Previous);
}
