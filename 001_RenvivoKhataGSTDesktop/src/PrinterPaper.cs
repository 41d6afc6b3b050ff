/*
 * Asks a printer's driver what paper it takes (System.Printing, so this stays in the WPF program):
 * the smallest and largest page, the printable width and where printing starts. Fit keeps a page
 * the page asks for within those limits; with limits that are not known it changes nothing.
 */
using System.Printing;

namespace Renvivo.KhataGST.Desktop;

public sealed record PrinterLimits(
    string Printer,
    double MinWMm, double MinHMm,
    double MaxWMm, double MaxHMm,
    double PrintableWMm, double OriginXMm,
    bool Known, bool IsContinuousRoll);

public static class PrinterPaper
{
    /// <summary>The printer's paper limits; Known is false when they cannot be read.</summary>
    public static PrinterLimits Read(string printer)
    {
        var unknown = new PrinterLimits(printer ?? "", 0, 0, 0, 0, 0, 0, false, false);
        if (string.IsNullOrWhiteSpace(printer)) return unknown;
        try
        {
            using var server = new LocalPrintServer();
            foreach (var queue in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            {
                using (queue)
                {
                    if (!string.Equals(queue.FullName, printer, StringComparison.OrdinalIgnoreCase)) continue;
                    var caps = queue.GetPrintCapabilities();
                    var sizes = caps.PageMediaSizeCapability
                        .Where(s => s.Width is > 0 && s.Height is > 0).ToList();
                    if (sizes.Count == 0) return unknown;
                    var area = caps.PageImageableArea;
                    var maxW = Mm(sizes.Max(s => s.Width!.Value));
                    return new PrinterLimits(queue.FullName,
                        Mm(sizes.Min(s => s.Width!.Value)), Mm(sizes.Min(s => s.Height!.Value)),
                        maxW, Mm(sizes.Max(s => s.Height!.Value)),
                        area is null ? maxW : Mm(area.ExtentWidth), area is null ? 0 : Mm(area.OriginWidth),
                        true, maxW <= PrinterSetup.RollMaxWidthMm);
                }
            }
        }
        catch (Exception) { /* a driver that will not answer leaves the limits unknown */ }
        return unknown;
    }

    /// <summary>The page size kept within known limits; unchanged when there are none.</summary>
    public static (double WMm, double HMm) Fit(double wMm, double hMm, PrinterLimits? limits)
    {
        if (limits is not { Known: true }) return (wMm, hMm);
        return (Clamp(wMm, limits.MinWMm, limits.MaxWMm), Clamp(hMm, limits.MinHMm, limits.MaxHMm));
    }

    private static double Clamp(double value, double min, double max)
        => Math.Min(max > 0 ? max : double.MaxValue, Math.Max(min, value));

    /// <summary>Print sizes are in 1/96 inch.</summary>
    private static double Mm(double units) => Math.Round(units / 96.0 * 25.4, 1);
}
