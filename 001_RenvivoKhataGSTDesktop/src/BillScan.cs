/*
 * Reads a supplier's bill or a customer's order into a draft the page can work from; nothing is
 * saved here. The text comes from a PDF's text layer (PdfPig) or from a photo through OCR
 * (RapidOcrNet, with the models its package copies beside the program). A supplier template whose
 * GSTIN or text appears in the bill picks the fields with its own patterns; otherwise, and for any
 * field a template leaves out, plain rules do: the GSTIN pattern, the number after "Invoice No",
 * the first date, and the largest amount after "Total".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RapidOcrNet;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Renvivo.KhataGST.Desktop.BillScan;

/// <summary>How to read one supplier's bills.</summary>
public sealed class SupplierTemplate
{
    public string Supplier { get; set; } = "";
    /// <summary>The supplier's GSTIN; when it appears in a bill, this template is used.</summary>
    public string Gstin { get; set; } = "";
    /// <summary>Other text that picks this template when no GSTIN is given.</summary>
    public string Match { get; set; } = "";
    /// <summary>Regular expressions; the first group, when there is one, is the value.</summary>
    public string InvoiceNo { get; set; } = "";
    public string Date { get; set; } = "";
    public string Total { get; set; } = "";

    internal string Key => string.IsNullOrWhiteSpace(Gstin) ? Match : Gstin;

    /// <summary>One template or an array of them; JSON that does not read gives none.</summary>
    public static List<SupplierTemplate> ManyFromJson(string? json)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        try
        {
            return JsonNode.Parse(json ?? "") switch
            {
                JsonArray many => many.Deserialize<List<SupplierTemplate>>(options) ?? new(),
                JsonObject one => new() { one.Deserialize<SupplierTemplate>(options)! },
                _ => new(),
            };
        }
        catch (JsonException) { return new(); }
    }
}

public sealed class BillScanService
{
    private static readonly Regex GstinRule = new(@"\b\d{2}[A-Z]{5}\d{4}[A-Z][0-9A-Z]Z[0-9A-Z]\b");
    private static readonly Regex InvoiceRule = new(@"invoice\s*(?:number|no|#)\.?\s*[:#\-]?\s*([A-Z0-9][A-Z0-9/\-]*)", RegexOptions.IgnoreCase);
    private static readonly Regex DateRule = new(@"\b(\d{4}-\d{2}-\d{2}|\d{1,2}[\-/.]\d{1,2}[\-/.]\d{2,4})\b");
    private static readonly Regex AmountRule = new(@"\d[\d,]*(?:\.\d{1,2})?");

    private readonly string _appRoot;
    private readonly List<SupplierTemplate> _templates;

    public BillScanService(string appRoot, List<SupplierTemplate>? templates)
    {
        _appRoot = appRoot;
        _templates = templates ?? new();
    }

    /// <summary>The draft {ok, error, source, supplier, gstin, invoiceNo, date, total, template, text}.</summary>
    public string ScanToJson(string path)
    {
        string source, text;
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".pdf") { source = "pdf"; text = PdfText(path); }
            else if (ext is ".png" or ".jpg" or ".jpeg") { source = "photo"; text = PhotoText(path); }
            else return Failed("Choose a PDF, or a photo saved as PNG or JPG.");
        }
        catch (ScanProblem problem) { return Failed(problem.Message); }
        catch (Exception) { return Failed("That file could not be read. It may be damaged, or still open in another program."); }

        var template = _templates.FirstOrDefault(t => t.Key.Length > 0 && text.Contains(t.Key, StringComparison.OrdinalIgnoreCase));
        var gstin = GstinRule.Match(text);
        return JsonSerializer.Serialize(new
        {
            ok = true,
            error = "",
            source,
            supplier = template?.Supplier ?? "",
            gstin = template is { Gstin.Length: > 0 } ? template.Gstin : gstin.Success ? gstin.Value : "",
            invoiceNo = Pick(template?.InvoiceNo, text) ?? Group(InvoiceRule.Match(text)),
            date = Pick(template?.Date, text) ?? Group(DateRule.Match(text)),
            total = Pick(template?.Total, text) ?? LargestTotal(text),
            template = template?.Supplier ?? "",
            text,
        });
    }

    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        var text = string.Join("\n", pdf.GetPages().Select(p => ContentOrderTextExtractor.GetText(p))).Trim();
        if (text.Length == 0)
            throw new ScanProblem("This PDF has no text in it, so it is probably a scanned picture. Save the page as a photo (PNG or JPG) and scan that.");
        return text;
    }

    private string PhotoText(string path)
    {
        var models = Path.Combine(_appRoot, "models", "v5");
        string[] files =
        {
            "ch_PP-OCRv5_mobile_det.onnx", "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx",
            "latin_PP-OCRv5_rec_mobile_infer.onnx", "ppocrv5_latin_dict.txt",
        };
        var paths = files.Select(f => Path.Combine(models, f)).ToArray();
        if (!paths.All(File.Exists))
            throw new ScanProblem("The files KhataGST reads photos with are missing. Please reinstall KhataGST.");

        using var ocr = new RapidOcr();
        ocr.InitModels(paths[0], paths[1], paths[2], paths[3]);
        return ocr.Detect(path, RapidOcrOptions.Default).StrRes.Trim();
    }

    /// <summary>The template pattern's value in the text, or null when it has none or finds nothing.</summary>
    private static string? Pick(string? pattern, string text)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        try
        {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromSeconds(1));
            return m.Success ? Group(m) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException) { return null; }
    }

    private static string Group(Match m)
        => !m.Success ? "" : (m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value).Trim();

    /// <summary>The largest amount that follows the word "Total" on any line, as 0.00.</summary>
    private static string LargestTotal(string text)
    {
        decimal? best = null;
        foreach (var line in text.Split('\n'))
        {
            var at = line.IndexOf("total", StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            foreach (Match m in AmountRule.Matches(line, at))
                if (decimal.TryParse(m.Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && (best is null || v > best))
                    best = v;
        }
        return best?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
    }

    private static string Failed(string error) => JsonSerializer.Serialize(new
    {
        ok = false, error, source = "", supplier = "", gstin = "", invoiceNo = "", date = "", total = "", template = "", text = "",
    });

    private sealed class ScanProblem(string message) : Exception(message);
}
