/*
 * Covers printer choice by paper width and saved printer settings, a bill upload whose service
 * cannot be reached, and bill scanning. Bill writes a real PDF and Scan runs it through
 * BillScanService; the tests then read the JSON answer field by field through S.
 */
using System.Text.Json;
using Renvivo.KhataGST.Desktop;
using Renvivo.KhataGST.Desktop.BillScan;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace KhataGST.Tests;

public class PrintShareScanTests
{
    [Fact]
    public void Printer_setup_sends_roll_paper_to_the_roll_printer_and_survives_save_and_load()
    {
        var config = TestKit.TempDir();
        Assert.Equal("", PrinterSetup.Load(config).Printer);
        var setup = PrinterSetup.FromJson("{\"mode\":\"direct\",\"printer\":\"Office A4\",\"rollPrinter\":\"TVS Roll\",\"direct\":true}");
        // Width picks the printer: 80 goes to the roll printer, while 210 and 0 both go to the
        // main one.
        Assert.Equal(("TVS Roll", "Office A4", "Office A4"), (setup.PrinterFor(80), setup.PrinterFor(210), setup.PrinterFor(0)));
        setup.Save(config);
        var loaded = PrinterSetup.Load(config);
        Assert.Equal(("direct", "TVS Roll", true), (loaded.Mode, loaded.RollPrinter, loaded.Direct));
        // With no roll printer set, a 58 wide roll also falls back to the main printer.
        Assert.Equal("Office A4", new PrinterSetup { Printer = "Office A4" }.PrinterFor(58));
        // FromJson throws on bad JSON, but Load swallows a broken file and returns the default
        // preview mode.
        Assert.ThrowsAny<JsonException>(() => PrinterSetup.FromJson("{not json"));
        File.WriteAllText(Path.Combine(config, "printer-setup.json"), "{broken");
        Assert.Equal("preview", PrinterSetup.Load(config).Mode);
    }

    [Fact]
    public async Task Sharing_a_bill_without_a_reachable_service_gives_a_sentence()
    {
        var pdf = Path.Combine(TestKit.TempDir(), "bill.pdf");
        File.WriteAllBytes(pdf, new byte[] { 1, 2, 3 });
        // ClosedPort gives a port nothing listens on, so the upload fails to connect and must
        // still report a full sentence ending in a period.
        Environment.SetEnvironmentVariable("RENVIVO_SHARE_API", $"http://127.0.0.1:{TestKit.ClosedPort()}/");
        var result = await BillShare.UploadAndLink(pdf, "bill.pdf", "L1", "AAAA");
        Assert.False(result.Ok);
        Assert.EndsWith(".", result.Error);
    }

    static string Bill(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each line sits 20 points below the last, starting at y 780 near the top of an A4 page;
        // with no lines the page holds no text at all.
        for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 12, new PdfPoint(40, 780 - 20 * i), font);
        var path = Path.Combine(TestKit.TempDir(), "bill.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// The application's base directory is passed so the scanner finds its OCR models; the last
    /// test shows a bare folder makes that fail.
    /// </summary>
    static JsonElement Scan(string path, List<SupplierTemplate>? templates = null)
        => JsonDocument.Parse(new BillScanService(AppContext.BaseDirectory, templates).ScanToJson(path)).RootElement;

    static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public void A_pdf_bill_is_read_by_plain_rules_or_by_the_supplier_template_that_matches()
    {
        var pdf = Bill("Gupta Wholesale", "GSTIN 27AAPFU0939F1ZV", "Invoice No: GW/204", "Date 05/04/2025",
            "Sub Total 1,000.00", "Grand Total 1,180.00", "Ref 7788");
        var plain = Scan(pdf);
        Assert.True(plain.GetProperty("ok").GetBoolean());
        // Plain rules drop the thousands comma from the grand total, giving 1180.00, and leave
        // template empty since none was passed.
        Assert.Equal(("pdf", "27AAPFU0939F1ZV", "GW/204", "05/04/2025", "1180.00", ""),
            (S(plain, "source"), S(plain, "gstin"), S(plain, "invoiceNo"), S(plain, "date"), S(plain, "total"), S(plain, "template")));

        // The first template's GSTIN differs, so only the second applies: its patterns take the
        // Ref number and the Sub Total as written, comma kept, while the date still comes from the
        // plain rules.
        var templates = SupplierTemplate.ManyFromJson(
            "[{\"supplier\":\"Other\",\"gstin\":\"29ABCDE1234F1Z5\"},{\"supplier\":\"Gupta\",\"gstin\":\"27AAPFU0939F1ZV\",\"invoiceNo\":\"Ref (\\\\d+)\",\"total\":\"Sub Total ([\\\\d,.]+)\"}]");
        var viaTemplate = Scan(pdf, templates);
        Assert.Equal(("Gupta", "7788", "1,000.00", "05/04/2025"),
            (S(viaTemplate, "supplier"), S(viaTemplate, "invoiceNo"), S(viaTemplate, "total"), S(viaTemplate, "date")));

        // Malformed JSON yields no templates rather than an exception, and a lone object is read
        // as a list of one.
        Assert.Empty(SupplierTemplate.ManyFromJson("{oops"));
        Assert.Single(SupplierTemplate.ManyFromJson("{\"supplier\":\"One\",\"match\":\"One Traders\"}"));

        // A PDF with no text is reported differently from a file that is not a PDF at all.
        var empty = Scan(Bill());
        Assert.False(empty.GetProperty("ok").GetBoolean());
        Assert.Contains("no text", S(empty, "error"));
        var junk = Path.Combine(TestKit.TempDir(), "junk.pdf");
        File.WriteAllText(junk, "not a pdf");
        Assert.Contains("could not be read", S(Scan(junk), "error"));
    }

    [Fact]
    public void A_photo_of_a_bill_is_read_through_ocr_and_missing_models_are_reported()
    {
        var png = Path.Combine(TestKit.TempDir(), "bill.png");
        using (var bitmap = new SKBitmap(900, 220))
        {
            using (var canvas = new SKCanvas(bitmap))
            using (var font = new SKFont(SKTypeface.Default, 40))
            using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                canvas.Clear(SKColors.White);
                canvas.DrawText("Invoice No: INV-204", 30, 80, font, ink);
                canvas.DrawText("Total 1180.00", 30, 160, font, ink);
            }
            using var file = File.Create(png);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }

        var draft = Scan(png);
        // The scan's error is the assert message, so a failure shows why OCR gave up.
        Assert.True(draft.GetProperty("ok").GetBoolean(), S(draft, "error"));
        Assert.Equal(("photo", "INV-204", "1180.00"), (S(draft, "source"), S(draft, "invoiceNo"), S(draft, "total")));

        // An empty temporary folder as base directory has no models, and the answer says they are
        // missing.
        var noModels = JsonDocument.Parse(new BillScanService(TestKit.TempDir(), null).ScanToJson(png)).RootElement;
        Assert.Contains("missing", S(noModels, "error"));
    }
}
