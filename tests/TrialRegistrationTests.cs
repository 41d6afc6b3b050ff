using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace KhataGST.Tests;

public class TrialRegistrationTests
{
    sealed class MemoryAnchor : ITrialAnchor
    {
        public string? Payload;
        public string Name => "memory";
        public string? Read() => Payload;
        public void Write(string payload) => Payload = payload;
    }

    static readonly DateOnly Day0 = new(2026, 1, 1);

    [Fact]
    public void Trial_runs_fourteen_days_survives_a_deleted_file_and_ends_when_the_clock_goes_back()
    {
        var dir = TestKit.TempDir();
        var anchor = new MemoryAnchor();
        var today = Day0;
        TrialService Load() { var t = new TrialService(dir, () => today, new ITrialAnchor[] { anchor }); t.Load(); return t; }

        var trial = Load();
        Assert.Equal((14, false, 0), (trial.DaysLeft, trial.IsExpired, trial.AnchorsFound));
        today = Day0.AddDays(14);
        Assert.False(Load().IsExpired);

        File.Delete(Path.Combine(dir, "trial.json"));
        today = Day0.AddDays(15);
        trial = Load();
        Assert.Equal((true, 1, Day0), (trial.IsExpired, trial.AnchorsFound, trial.EarliestEntryDate));

        today = Day0.AddDays(3);
        trial = Load();
        Assert.True(trial.Tampered && trial.IsExpired);
    }

    [Fact]
    public void Registration_steps_down_through_grace_no_new_entries_and_read_only_then_clears()
    {
        var dir = TestKit.TempDir();
        var today = Day0;
        var signals = new Dictionary<string, string> { ["mb"] = "M", ["disk"] = "D", ["mac"] = "A", ["cpu"] = "C" };
        var issuedFor = MachineCode.Build(signals);
        var licence = new LicencePayload { LicenceId = "L1", MachineCode = MachineCode.Format(issuedFor), RegisteredCompanyName = "Sharma Traders " };
        RegistrationResult Check(string code, params string[] companies)
        {
            var r = new RegistrationService(dir, () => today, Array.Empty<IStateAnchor>());
            r.Load();
            return r.Evaluate(licence, code, companies.ToList());
        }

        Assert.Equal(RegistrationStage.Unregistered, new RegistrationService(dir, null, []).Evaluate(null, issuedFor, []).Stage);

        var oneNewPart = MachineCode.Build(new Dictionary<string, string>(signals) { ["disk"] = "new disk" });
        var r = Check(oneNewPart, "sharma traders");
        Assert.Equal((RegistrationStage.Registered, 3, 4), (r.Stage, r.SignalsMatched, r.SignalsIssued));

        var moved = MachineCode.Build(new Dictionary<string, string> { ["mb"] = "X", ["disk"] = "Y", ["mac"] = "A", ["cpu"] = "Z" });
        r = Check(moved, "Sharma Traders");
        Assert.Equal((RegistrationStage.Grace, true, true, 30), (r.Stage, r.CanCreate, r.CanModify, r.DaysLeftInStage));
        Assert.Contains("registration code", r.Detail);
        today = Day0.AddDays(30);
        r = Check(moved, "Sharma Traders");
        Assert.Equal((RegistrationStage.NoNewEntries, false, true, 30), (r.Stage, r.CanCreate, r.CanModify, r.DaysSinceMismatch));
        today = Day0.AddDays(60);
        r = Check(issuedFor, "Other Shop");
        Assert.Equal((RegistrationStage.ReadOnly, false, false, false), (r.Stage, r.CanCreate, r.CanModify, r.CompanyMatches));

        Assert.Equal(RegistrationStage.Registered, Check(issuedFor, "Sharma Traders").Stage);
        today = Day0.AddDays(61);
        Assert.Equal((RegistrationStage.Grace, 0), (Check(moved).Stage, Check(moved).DaysSinceMismatch));
    }
}
