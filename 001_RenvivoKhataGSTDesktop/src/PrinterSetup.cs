/*
 * Which printers the shop prints to, kept in printer-setup.json in the config folder: the main
 * printer, a roll printer for narrow receipts, and whether bills go straight to the printer. A
 * missing or unreadable file gives the defaults, so printing never fails for want of a setup.
 */
using System.Text.Json;

namespace Renvivo.KhataGST.Desktop;

public sealed class PrinterSetup
{
    private const string FileName = "printer-setup.json";

    /// <summary>Paper up to this wide is a roll (PaperLabel calls it one) and goes to the roll printer.</summary>
    public const double RollMaxWidthMm = 120;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>How a bill is printed: "preview" shows it first, "direct" sends it at once.</summary>
    public string Mode { get; set; } = "preview";
    public string Printer { get; set; } = "";
    public string RollPrinter { get; set; } = "";
    public bool Direct { get; set; }

    public static PrinterSetup Load(string configDir)
    {
        try
        {
            var path = Path.Combine(configDir, FileName);
            if (File.Exists(path)) return FromJson(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new PrinterSetup();
    }

    public void Save(string configDir)
    {
        Directory.CreateDirectory(configDir);
        File.WriteAllText(Path.Combine(configDir, FileName), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>The setup as the page sends it (camelCase); JSON that does not read throws.</summary>
    public static PrinterSetup FromJson(string json)
        => JsonSerializer.Deserialize<PrinterSetup>(json, Json) ?? throw new JsonException("No printer setup was sent.");

    /// <summary>The roll printer for roll paper when one is set, otherwise the main printer.</summary>
    public string PrinterFor(double widthMm)
        => widthMm > 0 && widthMm <= RollMaxWidthMm && !string.IsNullOrWhiteSpace(RollPrinter) ? RollPrinter : Printer;
}
