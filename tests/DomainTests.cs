/*
 * Tests for the licensing rules that need no files or network: the build gate, the edition tiers,
 * counter slots, machine codes and the support ladder. Each date is counted from Ends, the support
 * end that Licence sets.
 */
using Renvivo.Licensing.Domain;

namespace KhataGST.Tests;

public class DomainTests
{
    static readonly DateOnly Ends = new(2026, 3, 31);
    static LicencePayload Licence(Edition e) => new() { LicenceId = "L1", Edition = e, SupportExpiresOn = Ends, ExtraUsers = 4, MaxCompanies = 10 };

    [Fact]
    public void EntitlementGate_allows_no_licence_and_builds_up_to_fourteen_days_past_support()
    {
        // With no licence anything is allowed; with one, 14 days past support may still write and
        // 15 days gives BuildTooNew.
        Assert.True(EntitlementGate.Evaluate(Ends.AddDays(400), null).Allowed);
        Assert.True(EntitlementGate.Evaluate(Ends.AddDays(14), Licence(Edition.Gold)).MayWrite);
        var late = EntitlementGate.Evaluate(Ends.AddDays(15), Licence(Edition.Gold));
        Assert.Equal(EntitlementVerdict.BuildTooNew, late.Verdict);
        Assert.False(late.MayWrite);
    }

    [Fact]
    public void EditionCatalog_tiers_hold_the_one_below_and_Community_is_outside()
    {
        // Each edition in DisplayOrder must hold every feature of the one listed before it.
        for (int i = 1; i < EditionCatalog.DisplayOrder.Length; i++)
            Assert.Superset(EditionCatalog.Get(EditionCatalog.DisplayOrder[i - 1]).Features.ToHashSet(),
                EditionCatalog.Get(EditionCatalog.DisplayOrder[i]).Features.ToHashSet());
        Assert.Throws<KeyNotFoundException>(() => EditionCatalog.Get(Edition.Community));
        Assert.Equal(-1, EditionCatalog.Rank(Edition.Community));
        Assert.True(EditionCatalog.IsPerpetual(Edition.Basic));
        Assert.False(EditionCatalog.IsPerpetual(Edition.Gold));
    }

    [Fact]
    public void CounterSlots_limit_heartbeat_lease_and_release()
    {
        var now = DateTimeOffset.UnixEpoch;
        var slots = new CounterSlots(() => now);
        var a = slots.Acquire("a", "A", 2);
        Assert.True(slots.Acquire("b", "B", 2).Ok);
        Assert.False(slots.Acquire("c", "C", 2).Ok);
        Assert.False(slots.Acquire("x", "X", 0).Ok);

        // a renews at LeaseSeconds minus one; two seconds later b, taken at zero, is past
        // LeaseSeconds and its slot goes to c, and releasing a leaves one of the two free.
        now = now.AddSeconds(CounterSlots.LeaseSeconds - 1);
        Assert.Equal(a.SlotId, slots.Acquire("a", "A", 2).SlotId);   // heartbeat keeps the slot
        now = now.AddSeconds(2);                                      // b's lease has lapsed
        Assert.True(slots.Acquire("c", "C", 2).Ok);
        slots.Release("a");
        Assert.Equal(1, slots.Available(2));
    }

    [Fact]
    public void MachineCode_is_stable_blanks_format_and_counts_matches()
    {
        var s = new Dictionary<string, string> { ["mb"] = "MB-1", ["disk"] = " d1 ", ["mac"] = "", ["cpu"] = "CPU9" };
        var code = MachineCode.Build(s);
        // Trimming and case do not change the code, which has four hex groups with the third
        // pinned at 0000 while mac is the one blank source.
        Assert.Equal(code, MachineCode.Build(new Dictionary<string, string>(s) { ["disk"] = "D1" }));
        Assert.Matches("^[0-9A-F]{8}0000[0-9A-F]{4}$", code);
        Assert.Matches("^([0-9A-F]{4}-){3}[0-9A-F]{4}$", MachineCode.Format(code));

        // With cpu changed and mac filled in, Compare takes the formatted code and is expected to
        // give (2, 3).
        var moved = MachineCode.Build(new Dictionary<string, string>(s) { ["cpu"] = "other", ["mac"] = "AA" });
        Assert.Equal((2, 3), MachineCode.Compare(code, MachineCode.Format(moved)));
    }

    [Fact]
    public void SupportLadder_moves_Gold_through_Ok_Grace_Lapsed_and_keeps_Basic_Ok()
    {
        var gold = Licence(Edition.Gold);
        var ok = SupportLadder.Evaluate(gold, Ends);
        Assert.Equal((SupportState.Active, LadderStage.Ok, Edition.Gold, 4), (ok.SupportState, ok.Stage, ok.EffectiveEdition, ok.ExtraUsersAllowed));
        Assert.Contains(EditionCatalog.MultiCounter, ok.AvailableFeatures);

        // Gold 30 days past support is still Grace with Silver features writable; day 31 lapses to
        // Basic with no extra users and no Accounting, while entries can still be made and edited.
        var grace = SupportLadder.Evaluate(gold, Ends.AddDays(30));
        Assert.Equal((SupportState.Expired, LadderStage.Grace), (grace.SupportState, grace.Stage));
        Assert.True(grace.SilverFeaturesWritable);

        var lapsed = SupportLadder.Evaluate(gold, Ends.AddDays(31));
        Assert.Equal((LadderStage.Lapsed, Edition.Basic, 0), (lapsed.Stage, lapsed.EffectiveEdition, lapsed.ExtraUsersAllowed));
        Assert.False(lapsed.SilverFeaturesWritable);
        Assert.DoesNotContain(EditionCatalog.Accounting, lapsed.AvailableFeatures);
        Assert.True(lapsed.CanCreateEntries && lapsed.CanEditOrDelete);

        // Basic stays at Ok even 500 days after its support expires.
        var basic = SupportLadder.Evaluate(Licence(Edition.Basic), Ends.AddDays(500));
        Assert.Equal((SupportState.Expired, LadderStage.Ok, Edition.Basic), (basic.SupportState, basic.Stage, basic.EffectiveEdition));
    }
}
