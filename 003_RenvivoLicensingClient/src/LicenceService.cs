/*
 * Holds this install's licence: reads renvivo.lic from its folder, trusts it only when it verifies
 * against the one key fixed below, and works out its support standing for today. Activation asks
 * the licence server for a licence file and installs it only once that file verifies here. Today
 * never moves back: the anchors keep the latest day seen, so a clock set back does not restore
 * support that has ended.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Renvivo.Licensing.Domain;

namespace Renvivo.Licensing.Client;

public sealed class LicenceService
{
    /// <summary>The licence file's name in the service's folder (LicenceImport writes the same name).</summary>
    public const string FileName = "renvivo.lic";

    /// <summary>
    /// The only key a licence or reset file may be signed with (ECDSA P-256, SubjectPublicKeyInfo,
    /// base64). It is fixed in the build; nothing adds or replaces a key at run time.
    /// </summary>
    private static readonly string[] Keys =
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQb+SVfKDwLBOHzELN+cVk51+fA2TiY+YIZrJDKaQ6E3gmCETQImVtLIRihe6gF3RUUfE2o7I2aHFID5G9f1FHg==",
    };

    /// <summary>camelCase, case-insensitive on read, as the server and the signed files use.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _folder;
    private readonly HttpClient _http;
    private readonly Func<DateOnly> _clock;
    private readonly IStateAnchor[] _anchors;

    public LicenceService(string folder, HttpClient http, Func<DateOnly>? today, IStateAnchor[]? anchors)
    {
        _folder = folder;
        _http = http;
        _clock = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _anchors = anchors ?? Array.Empty<IStateAnchor>();
    }

    public IReadOnlyList<string> TrustedPublicKeys => Keys;

    /// <summary>The verified licence, or null when there is none.</summary>
    public LicencePayload? Current { get; private set; }

    /// <summary>The licence's support standing as of the last load, or null without a licence.</summary>
    public SupportStatus? Status { get; private set; }

    public bool IsLicensed => Current is not null;

    private string LicencePath => Path.Combine(_folder, FileName);

    /// <summary>Checks the format, then the signature, then that the payload reads.</summary>
    public LicenceVerifyResult VerifyFile(LicenceEnvelope envelope, out LicencePayload? payload)
    {
        payload = null;
        if (envelope.Format > LicenceEnvelope.SupportedFormat) return LicenceVerifyResult.TooNewForApp;
        if (envelope.Format < LicenceEnvelope.SupportedFormat) return LicenceVerifyResult.Unreadable;
        if (!envelope.SignedByAnyOf(Keys)) return LicenceVerifyResult.BadSignature;
        try { payload = JsonSerializer.Deserialize<LicencePayload>(envelope.Payload, Json); }
        catch (JsonException) { }
        return payload is null ? LicenceVerifyResult.Unreadable : LicenceVerifyResult.Ok;
    }

    /// <summary>Reads the licence file again; anything that does not verify counts as no licence.</summary>
    public Task LoadAsync()
    {
        var envelope = LicenceEnvelope.ReadFile(LicencePath);
        Current = envelope is not null && VerifyFile(envelope, out var payload) == LicenceVerifyResult.Ok ? payload : null;
        Status = Current is null ? null : SupportLadder.Evaluate(Current, Today());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the licence server to activate this machine. (true, null) once a verified licence is
    /// installed; otherwise false with a sentence for the shop.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ActivateAsync(string licenceId, string activationKey, string appVersion)
    {
        ActivationAnswer? answer;
        try
        {
            using var response = await _http.PostAsJsonAsync("v1/activate",
                new { licenceId, activationKey, appVersion, machineCode = ThisMachineCode() }, Json);
            answer = await response.Content.ReadFromJsonAsync<ActivationAnswer>(Json);
        }
        catch (Exception)
        {
            return (false, "The licence server could not be reached. Check the internet connection and try again.");
        }

        if (answer is null || !answer.Ok || string.IsNullOrWhiteSpace(answer.Licence))
            return (false, string.IsNullOrWhiteSpace(answer?.Error)
                ? "The licence server did not accept these details. Please check them and try again."
                : answer.Error);

        var envelope = LicenceEnvelope.Parse(answer.Licence);
        if (envelope is null || VerifyFile(envelope, out _) != LicenceVerifyResult.Ok)
            return (false, "The licence that came back could not be verified, so it was not installed. " +
                           "Please call RENVIVO TECHNOLOGY LLP.");

        Directory.CreateDirectory(_folder);
        await File.WriteAllTextAsync(LicencePath, answer.Licence);
        await LoadAsync();
        return (true, null);
    }

    /// <summary>The later of the clock and the latest day any anchor has seen, written back to them all.</summary>
    private DateOnly Today()
    {
        var today = _clock();
        foreach (var copy in StateCopies.Read(null, _anchors, out _))
            if (StateCopies.Day(copy, "lastSeen") is { } seen && seen > today) today = seen;
        StateCopies.Write(null, _anchors, new { lastSeen = StateCopies.Text(today) });
        return today;
    }

    private static string ThisMachineCode()
    {
        var f = MachineFingerprint.Collect();
        return MachineCode.Build(new Dictionary<string, string>
        {
            ["mb"] = f.MotherboardSerial, ["disk"] = f.DiskSerial, ["mac"] = f.MacAddress, ["cpu"] = f.CpuId,
        });
    }

    private sealed record ActivationAnswer(bool Ok, string? Error, string? Licence);
}
