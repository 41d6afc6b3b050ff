/*
 * The signed content of a licence file: who it is for, which edition it buys, how far support runs
 * and the machine code it was issued against. It is plain data, read and written as JSON with
 * System.Text.Json; the signature that makes it trustworthy lives in the licensing client.
 */
namespace Renvivo.Licensing.Domain;

/// <summary>What a licence says, exactly as it was signed.</summary>
public sealed record LicencePayload
{
    public string LicenceId { get; init; } = "";
    public Edition Edition { get; init; }
    public string ShopName { get; init; } = "";
    /// <summary>The company the books must hold for registration to match; null names none.</summary>
    public string? RegisteredCompanyName { get; init; }
    public string? CustomerName { get; init; }
    public string? Gstin { get; init; }
    public string? Address { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    /// <summary>The last day of support, inclusive.</summary>
    public DateOnly SupportExpiresOn { get; init; }
    public int MaxActivations { get; init; }
    public int ExtraUsers { get; init; }
    public int MaxCompanies { get; init; }
    /// <summary>The machine code (see <see cref="Domain.MachineCode"/>) the licence was issued for.</summary>
    public string? MachineCode { get; init; }
    public DateOnly IssuedOn { get; init; }
}
