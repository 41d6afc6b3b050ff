/*
 * The 14-day trial an unlicensed install runs on. The record {"started","lastSeen"} is kept in
 * trial.json and in every anchor; on load the earliest start and the latest lastSeen win, so
 * deleting one copy does not restart the trial, and every copy is written back. A clock set
 * earlier than the last day seen marks the trial tampered, which ends it.
 */
namespace Renvivo.Licensing.Client;

public sealed class TrialService
{
    public const int TrialDays = 14;
    private const string FileName = "trial.json";

    private readonly string _file;
    private readonly Func<DateOnly> _clock;
    private readonly ITrialAnchor[] _anchors;
    private DateOnly _today;

    public TrialService(string folder, Func<DateOnly>? today, ITrialAnchor[] anchors)
    {
        _file = Path.Combine(folder, FileName);
        _clock = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _anchors = anchors ?? Array.Empty<ITrialAnchor>();
        _today = Started = _clock();
    }

    /// <summary>The first day of the trial; no trial entry may be dated before it.</summary>
    public DateOnly Started { get; private set; }
    public DateOnly EarliestEntryDate => Started;
    /// <summary>The last day of the trial, inclusive.</summary>
    public DateOnly ExpiresOn => Started.AddDays(TrialDays);
    /// <summary>How many anchors held a trial record at the last load.</summary>
    public int AnchorsFound { get; private set; }
    /// <summary>The clock reads earlier than a day the trial has already seen.</summary>
    public bool Tampered { get; private set; }
    public int DaysLeft => Math.Max(0, ExpiresOn.DayNumber - _today.DayNumber);
    public bool IsExpired => Tampered || _today > ExpiresOn;

    public string StatusLine => Tampered ? "Trial: ended (the computer's date was set back)"
        : IsExpired ? "Trial: ended"
        : $"Trial: {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left";

    public string Message => Tampered
        ? "Your 14-day trial has ended because this computer's date was set earlier than a day KhataGST had already seen. " +
          "Your data is safe; activate your licence to carry on billing."
        : IsExpired
            ? "Your 14-day trial has ended. Your data is safe; activate your licence to carry on billing."
            : $"You are on the 14-day trial, which runs until {ExpiresOn:dd MMM yyyy}.";

    public void Load()
    {
        _today = _clock();
        var copies = StateCopies.Read(_file, _anchors, out var found);
        AnchorsFound = found;

        var started = _today;
        var lastSeen = _today;
        foreach (var copy in copies)
        {
            if (StateCopies.Day(copy, "started") is { } s && s < started) started = s;
            if (StateCopies.Day(copy, "lastSeen") is { } l && l > lastSeen) lastSeen = l;
        }
        Started = started;
        Tampered = _today < lastSeen;
        StateCopies.Write(_file, _anchors, new { started = StateCopies.Text(started), lastSeen = StateCopies.Text(lastSeen) });
    }
}
