/*
 * Describes each edition as immutable data and answers lookups over it. That data covers company,
 * user and activation limits, whether support is mandatory, the feature keys and the extra seats.
 * The specs are built once in a static dictionary keyed by edition. Get reads from it, IsPerpetual
 * derives from AmcMandatory, and Rank uses the fixed display order. Feature keys are shared string
 * constants, so the tier sets, Shipped and ServerBackedFeatures all use the same spellings.
 */
namespace Renvivo.Licensing.Domain;

/// <summary>What an edition buys, as data.</summary>
public sealed record EditionSpec(
    Edition Edition,
    string DisplayName,
    int MaxCompanies,
    int MaxUsers,
    int MaxActivations,
    bool AmcMandatory,
    IReadOnlySet<string> Features)
{
    /// <summary>
    /// Seats this tier grants on top of its 1 included user. 0 means the tier
    /// buys none.
    ///
    /// A property, not part of the primary constructor, so existing constructor
    /// calls keep compiling.
    /// </summary>
    public int ExtraUsers { get; init; }
}

/// <summary>
/// The single source of truth for what each edition buys.
/// </summary>
public static class EditionCatalog
{
    // Stable English keys.
    public const string Billing              = "billing";
    public const string Inventory            = "inventory";
    public const string GstReports           = "gst_reports";
    public const string TradeProfiles        = "trade_profiles";
    public const string WhatsAppShare        = "whatsapp_share";
    public const string MultiCounter         = "multi_counter";
    /// <summary>
    /// Appears in ServerBackedFeatures but in no tier's Features.
    /// </summary>
    public const string CloudBackup          = "cloud_backup";
    public const string Accounting           = "accounting";
    public const string PurchaseOrders       = "purchase_orders";
    public const string Costing              = "costing";

    // GST filing and WhatsApp automation. Not tier flags: each is enforced
    // server-side.
    public const string EInvoicing           = "e_invoicing";
    /// <summary>
    /// Like CloudBackup, these keys are placed only in ServerBackedFeatures, never in a tier's
    /// Features.
    /// </summary>
    public const string EWayBill             = "eway_bill";
    public const string GstrFiling           = "gstr_filing";
    public const string WhatsAppApi          = "whatsapp_business_api";
    /// <summary>AI purchase-invoice scan. Server-backed, in no tier's Features.</summary>
    public const string AiBillScan           = "ai_bill_scan";
    /// <summary>GSTR-2B reconciliation. Server-backed, in no tier's Features.</summary>
    public const string Gstr2BRecon          = "gstr_2b_recon";

    /// <summary>
    /// Each tier's features are a superset of the tier below. Basic adds inventory and GST reports
    /// to Lite, Silver adds accounting, purchase orders and costing, and Gold adds multi-counter.
    /// Silver and Gold require support and allow 10 and 50 companies; every tier allows one
    /// activation. Only Gold grants extra seats (25); the other tiers set 0.
    /// </summary>
    private static readonly Dictionary<Edition, EditionSpec> Specs = new()
    {
        [Edition.Lite] = new(
            Edition.Lite, "Lite",
            MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: false,
            Features: new HashSet<string> { Billing, TradeProfiles, WhatsAppShare })
        { ExtraUsers = 0 },

        [Edition.Basic] = new(
            Edition.Basic, "Basic",
            MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: false,
            Features: new HashSet<string> { Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare })
        { ExtraUsers = 0 },

        [Edition.Silver] = new(
            Edition.Silver, "Silver",
            MaxCompanies: 10, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: true,
            Features: new HashSet<string>
            {
                Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
                Accounting, PurchaseOrders, Costing,
            })
        { ExtraUsers = 0 },

        [Edition.Gold] = new(
            Edition.Gold, "Gold",
            MaxCompanies: 50, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: true,
            Features: new HashSet<string>
            {
                Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
                Accounting, PurchaseOrders, Costing, MultiCounter,
            })
        { ExtraUsers = 25 },
    };

    /// <summary>
    /// Flags the shipping build actually enforces.
    /// </summary>
    public static readonly IReadOnlySet<string> Shipped = new HashSet<string>
    {
        Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
        Accounting, PurchaseOrders, Costing, MultiCounter,
    };

    /// <summary>
    /// Whether the shipped binary implements extra users beyond the first.
    /// </summary>
    public static readonly bool ExtraUsersAvailable = true;

    /// <summary>Lowest tier first.</summary>
    public static readonly Edition[] DisplayOrder =
    {
        Edition.Lite, Edition.Basic, Edition.Silver, Edition.Gold,
    };

    /// <summary>True for tiers with no mandatory support — past coverage just freezes the build date.</summary>
    public static bool IsPerpetual(Edition e) => !Get(e).AmcMandatory;

    /// <summary>Position in a tier's ladder — for "upgrade for N" copy in the shipping app.</summary>
    public static int Rank(Edition e) => Array.IndexOf(DisplayOrder, e);

    /// <summary>
    /// Throws KeyNotFoundException for an edition missing from Specs, and IsPerpetual inherits that
    /// because it calls Get. Rank instead returns -1 for an edition missing from DisplayOrder.
    /// </summary>
    public static EditionSpec Get(Edition e) => Specs[e];

    /// <summary>
    /// Flags the backend gates server-side. They appear in no tier's Features
    /// and have no client enforcement.
    /// </summary>
    public static readonly IReadOnlySet<string> ServerBackedFeatures = new HashSet<string>
    {
        EInvoicing, EWayBill, GstrFiling, CloudBackup, WhatsAppApi, AiBillScan, Gstr2BRecon,
    };
}
