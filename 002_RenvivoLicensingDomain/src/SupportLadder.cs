/*
 * Works out, from a licence and today's date, where the licence stands with support and what that
 * leaves the shop able to use. Perpetual editions never leave Ok. Silver and Gold are Ok while
 * support runs, in Grace for 30 days after it ends, and Lapsed after that, when they fall back to
 * Basic's features with no extra users. Entries are never blocked here: the trial and registration
 * decide that. Like EntitlementGate it is a pure rule, with both inputs supplied by the caller.
 */
namespace Renvivo.Licensing.Domain;

public enum SupportState { Active, Expired }

public enum LadderStage { Ok, Grace, Lapsed }

/// <summary>A licence's standing on one day, as the screen shows it.</summary>
public sealed record SupportStatus(
    SupportState SupportState,
    LadderStage Stage,
    Edition EffectiveEdition,
    IReadOnlyList<string> AvailableFeatures,
    bool CanCreateEntries,
    bool CanEditOrDelete,
    bool SilverFeaturesWritable,
    int ExtraUsersAllowed,
    int MaxCompanies,
    string CustomerMessage);

public static class SupportLadder
{
    /// <summary>Days after support ends during which a subscription edition keeps everything.</summary>
    public const int GraceDays = 30;

    public static SupportStatus Evaluate(LicencePayload licence, DateOnly today)
    {
        var state = today <= licence.SupportExpiresOn ? SupportState.Active : SupportState.Expired;
        var graceEnds = licence.SupportExpiresOn.AddDays(GraceDays);
        var stage = EditionCatalog.IsPerpetual(licence.Edition) || state == SupportState.Active ? LadderStage.Ok
            : today <= graceEnds ? LadderStage.Grace
            : LadderStage.Lapsed;

        var lapsed = stage == LadderStage.Lapsed;
        var effective = lapsed ? Edition.Basic : licence.Edition;
        var spec = EditionCatalog.Get(effective);
        var features = spec.Features.Where(EditionCatalog.Shipped.Contains).OrderBy(f => f).ToList();

        var message = stage switch
        {
            LadderStage.Grace =>
                $"Your support ended on {licence.SupportExpiresOn:dd MMM yyyy}. Everything keeps working until " +
                $"{graceEnds:dd MMM yyyy}; renew before then to keep your {licence.Edition} features.",
            LadderStage.Lapsed =>
                $"Your support ended on {licence.SupportExpiresOn:dd MMM yyyy}. Your books are safe and billing " +
                $"carries on as Basic; renew to bring back your {licence.Edition} features.",
            _ when state == SupportState.Active =>
                $"{licence.Edition} licence, supported until {licence.SupportExpiresOn:dd MMM yyyy}.",
            _ =>
                $"{licence.Edition} licence. Support ended on {licence.SupportExpiresOn:dd MMM yyyy}; " +
                "this version keeps working, and renewing brings the updates.",
        };

        return new SupportStatus(
            state, stage, effective, features,
            CanCreateEntries: true,
            CanEditOrDelete: true,
            SilverFeaturesWritable: !lapsed && spec.Features.Contains(EditionCatalog.Accounting),
            ExtraUsersAllowed: lapsed ? 0 : licence.ExtraUsers,
            MaxCompanies: lapsed ? spec.MaxCompanies : licence.MaxCompanies,
            CustomerMessage: message);
    }
}
