/*
 * Decides whether a build may start and write data under a licence, using only the build's release
 * date and the licence's support expiry, both supplied by the caller. A missing licence is always
 * allowed. Otherwise a build dated up to 14 days past support expiry is allowed, and any later
 * build is refused as too new. Every result carries a message for the user.
 */
namespace Renvivo.Licensing.Domain;

/// <summary>
/// The outcome of checking THIS build against THIS licence.
/// </summary>
public sealed record EntitlementResult(
    EntitlementVerdict Verdict,
    DateOnly BuildDate,
    DateOnly? SupportExpiresOn,
    string Message)
{
    /// <summary>Whether the app starts normally.</summary>
    public bool Allowed => Verdict == EntitlementVerdict.Allowed;

    /// <summary>Whether this build may WRITE data. Reads are never affected by it.</summary>
    public bool MayWrite => Allowed;
}

/// <summary>
/// The pure rule. No I/O, no clock — the caller supplies both dates.
///
/// ONLY ONE THING IS REFUSED: a build released after the licence's support
/// window plus <see cref="BuildGraceDays"/>. A build inside the window is allowed,
/// and an unregistered install is always allowed.
/// </summary>
public static class EntitlementGate
{
    /// <summary>
    /// Days added to the support expiry date before a build's release date is
    /// compared against it.
    /// </summary>
    public const int BuildGraceDays = 14;

    /// <param name="licence"><c>null</c> means unregistered — the fail-open case.</param>
    public static EntitlementResult Evaluate(DateOnly buildDate, LicencePayload? licence)
    {
        // A null licence short-circuits to Allowed and reports no support expiry.
        if (licence is null)
            return new EntitlementResult(
                EntitlementVerdict.Allowed, buildDate, null,
                "Not registered — running on trial terms.");

        // Compare against Support until + 14 days, not Support until itself.
        // The grace stops a build released shortly after the window's final day
        // from being refused.
        var cutoff = licence.SupportExpiresOn.AddDays(BuildGraceDays);

        // The comparison is inclusive: a build dated exactly 14 days after support expiry is
        // allowed, while one dated 15 days after is refused. MayWrite follows Allowed, so the
        // verdict here also decides writing.
        if (buildDate <= cutoff)
            return new EntitlementResult(
                EntitlementVerdict.Allowed, buildDate, licence.SupportExpiresOn,
                $"Version of {buildDate:dd MMM yyyy}, covered by support to {licence.SupportExpiresOn:dd MMM yyyy}.");

        // This is the only refusal path; the message gives both dates and says that no data was
        // changed.
        return new EntitlementResult(
            EntitlementVerdict.BuildTooNew,
            buildDate,
            licence.SupportExpiresOn,
            $"This version was released on {buildDate:dd MMM yyyy}. Your updates and " +
            $"support cover ended on {licence.SupportExpiresOn:dd MMM yyyy}.\n\n" +
            "Nothing has been changed and nothing has been deleted. Your previous version still opens all of your data normally — reinstall it, or renew your support to use this one.\n\nCall RENVIVO TECHNOLOGY LLP to renew.");
    }
}
