/*
 * Checks that a licence is running where it was registered: on the machine whose code it was
 * issued for, over books that hold the registered company. One new part is not a move: the
 * machine still matches while at least half the issued signals do. When either stops matching,
 * the first day of the mismatch is kept (registration.json and the anchors, earliest wins) and the
 * install steps down: 30 days of grace, 30 days without new entries, then read-only. Matching
 * again clears it.
 */
using Renvivo.Licensing.Domain;

namespace Renvivo.Licensing.Client;

public enum RegistrationStage { Unregistered, Registered, Grace, NoNewEntries, ReadOnly }

public sealed record RegistrationResult(
    RegistrationStage Stage,
    bool CanCreate,
    bool CanModify,
    bool MachineMatches,
    bool CompanyMatches,
    int SignalsMatched,
    int SignalsIssued,
    int DaysSinceMismatch,
    int DaysLeftInStage,
    string Headline,
    string Detail);

public sealed class RegistrationService
{
    public const int StageDays = 30;
    private const string FileName = "registration.json";

    private readonly string _file;
    private readonly Func<DateOnly> _clock;
    private readonly IStateAnchor[] _anchors;
    private DateOnly? _mismatchSince;

    public RegistrationService(string folder, Func<DateOnly>? today, IStateAnchor[] anchors)
    {
        _file = Path.Combine(folder, FileName);
        _clock = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _anchors = anchors ?? Array.Empty<IStateAnchor>();
    }

    public DateOnly Today => _clock();

    /// <summary>Reads the first day a mismatch was seen; the earliest copy wins.</summary>
    public void Load()
    {
        _mismatchSince = null;
        foreach (var copy in StateCopies.Read(_file, _anchors, out _))
            if (StateCopies.Day(copy, "mismatchSince") is { } d && (_mismatchSince is null || d < _mismatchSince))
                _mismatchSince = d;
    }

    public RegistrationResult Evaluate(LicencePayload? licence, string machineCode, List<string> companyNames)
    {
        if (licence is null)
            return new(RegistrationStage.Unregistered, true, true, false, false, 0, 0, 0, 0,
                "Not registered yet",
                "KhataGST is running on the trial. Activate your licence to register this computer.");

        var (matched, issued) = MachineCode.Compare(licence.MachineCode, machineCode);
        var machineOk = matched * 2 >= issued;
        var registered = (licence.RegisteredCompanyName ?? "").Trim();
        var companyOk = registered.Length == 0 || companyNames.Count == 0
            || companyNames.Any(n => string.Equals((n ?? "").Trim(), registered, StringComparison.OrdinalIgnoreCase));

        var today = Today;
        if (machineOk && companyOk)
        {
            if (_mismatchSince is not null) Remember(null);
            return new(RegistrationStage.Registered, true, true, true, true, matched, issued, 0, 0,
                "Registered", $"This copy is registered to {licence.RegisteredCompanyName ?? licence.ShopName}.");
        }

        if (_mismatchSince is null || _mismatchSince > today) Remember(today);
        var days = today.DayNumber - _mismatchSince!.Value.DayNumber;
        var stage = days < StageDays ? RegistrationStage.Grace
            : days < 2 * StageDays ? RegistrationStage.NoNewEntries
            : RegistrationStage.ReadOnly;
        var left = stage switch
        {
            RegistrationStage.Grace => StageDays - days,
            RegistrationStage.NoNewEntries => 2 * StageDays - days,
            _ => 0,
        };

        var what = !machineOk && !companyOk ? "this computer and the company in your books"
            : !machineOk ? "this computer" : "the company in your books";
        var headline = $"The licence no longer matches {what}";
        var detail = (!machineOk
                ? $"{matched} of the {issued} parts this licence was registered to are still in this computer. "
                : $"Your books do not hold \"{registered}\", the company this licence was registered to. ")
            + stage switch
            {
                RegistrationStage.Grace => $"Everything keeps working for {left} more day{(left == 1 ? "" : "s")}. ",
                RegistrationStage.NoNewEntries => $"New entries are paused; you can still view and correct for {left} more day{(left == 1 ? "" : "s")}. ",
                _ => "The books are now view-only. ",
            }
            + "Send us the registration code shown on this screen and we will register it again.";

        return new(stage, stage == RegistrationStage.Grace, stage != RegistrationStage.ReadOnly,
            machineOk, companyOk, matched, issued, days, left, headline, detail);
    }

    private void Remember(DateOnly? since)
    {
        _mismatchSince = since;
        StateCopies.Write(_file, _anchors, new { mismatchSince = since is { } d ? StateCopies.Text(d) : null });
    }
}
