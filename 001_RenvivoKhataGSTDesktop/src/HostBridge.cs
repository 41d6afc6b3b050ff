using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Renvivo.KhataGST.Desktop;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class HostBridge
{
    private readonly MainWindow _window;
    private readonly string _appDataDir;
    private readonly LicenceService _licenceService;
    private readonly TrialService _trial;
    private readonly IBookStore _store;
    private readonly LocalStore? _localStore;
    private readonly RegistrationService _registration;
    // Writes are allowed until CloseWriteGate is called, and the flip is one-way.
    private volatile bool _mayWrite = true;
    // A refused write is logged once per run and then refused quietly.
    private bool _refusalLogged;
    private bool _printing;
    private const int PrintWaitMs = 20000;
    private List<BillScan.SupplierTemplate>? _scanTemplates;

    public HostBridge(MainWindow window, string appDataDir, LicenceService licenceService, TrialService trial,
        IBookStore store, RegistrationService registration)
    {
        _window = window;
        _appDataDir = appDataDir;
        _licenceService = licenceService;
        _trial = trial;
        _store = store;
        _registration = registration;
        _localStore = store as LocalStore;
    }

    // Only the main counter holds the books locally. Returns false, with a sentence the user can act on, everywhere else.
    private bool OwnerOnly(string what, out string message)
    {
        if (_localStore is not null) { message = ""; return true; }
        message = what + " happens on the main counter, which is where your books are. Do it there.";
        return false;
    }

    /// <summary>
    /// Stop writing for the rest of this run. The one switch behind every guard below. The flip is one-way.
    /// </summary>
    public void CloseWriteGate()
    {
        _mayWrite = false;
    }

    /// <summary>
    /// Whether a storage write may go through right now.
    /// </summary>
    public bool CanWriteStorage()
    {
        return _mayWrite;
    }

    public string GetVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v?.ToString() ?? "1.0.0";
    }

    public string GetBuildDate()
    {
        if (!BuildInfo.BuildDateKnown)
        {
            return "";
        }

        return BuildInfo.BuildDate.ToString("yyyy-MM-dd");
    }

    public string GetDataFolder()
    {
        return _appDataDir;
    }

    public string StorageGet(string key)
    {
        try
        {
            return _store.Get(key) ?? "";
        }
        catch (Exception ex)
        {
            LogStorageFailure("read", ex);
            return "";
        }
    }

    public bool StorageSet(string key, string json)
    {
        if (!_mayWrite)
        {
            LogStorageRefusal(key);
            return false;
        }

        try
        {
            return _store.Set(key, json);
        }
        catch (Exception ex)
        {
            LogStorageFailure("write", ex);
            return false;
        }
    }

    public bool StorageUpsert(string key, string recordId, string recordJson)
    {
        if (!_mayWrite)
        {
            LogStorageRefusal(key);
            return false;
        }

        try
        {
            return _store.Upsert(key, recordId, recordJson);
        }
        catch (Exception ex)
        {
            LogStorageFailure("upsert", ex);
            return false;
        }
    }

    public bool StorageRemove(string key, string recordId)
    {
        if (!_mayWrite)
        {
            LogStorageRefusal(key);
            return false;
        }

        try
        {
            return _store.Remove(key, recordId);
        }
        catch (Exception ex)
        {
            LogStorageFailure("remove", ex);
            return false;
        }
    }

    /// <summary>
    /// Replace one company-year's account story from the renderer's own numbers. Only the local books can be rebuilt. Returns {ok,error} JSON.
    /// </summary>
    public string AccRebuild(string companyId, string year, string payloadJson)
    {
        if (!_mayWrite) return "{\"ok\":false,\"error\":\"this build may not write\"}";
        if (_localStore is null) return "{\"ok\":false,\"error\":\"no local books\"}";
        try { return _localStore.AccRebuild(companyId, year, payloadJson); }
        catch (Exception ex) { LogStorageFailure("acc-rebuild", ex); return "{\"ok\":false,\"error\":\"rebuild failed\"}"; }
    }

    /// <summary>
    /// What is stored for this year, as the store reports it.
    /// </summary>
    public string AccStamp(string companyId, string year)
    {
        if (_localStore is null) return "";
        try { return _localStore.AccStamp(companyId, year); } catch { return ""; }
    }

    /// <summary>
    /// Run one report against what is stored.
    /// </summary>
    public string AccQuery(string companyId, string year, string queryName, string asAt, string ledgerId)
    {
        if (_localStore is null) return "[]";
        try { return _localStore.AccQuery(companyId, year, queryName, asAt, ledgerId); }
        catch (Exception ex) { LogStorageFailure("acc-query", ex); return "[]"; }
    }

    public string AccDrop(string companyId, string year)
    {
        if (!_mayWrite) return "{\"ok\":false,\"error\":\"this build may not write\"}";
        if (_localStore is null) return "{\"ok\":true}";
        try { return _localStore.AccDrop(companyId, year); }
        catch { return "{\"ok\":false,\"error\":\"could not clear\"}"; }
    }

    public string StorageKeys()
    {
        return JsonSerializer.Serialize(SafeKeys());
    }

    public bool StorageIsEmpty()
    {
        try { return _store.IsEmpty(); } catch { return false; }
    }

    public string GetDatabasePath()
    {
        return _store.DatabasePath;
    }

    public string GetBooksFolder()
    {
        return Path.GetDirectoryName(_store.DatabasePath) ?? _appDataDir;
    }

    private List<string> SafeKeys()
    {
        try { return _store.Keys(); } catch { return new List<string>(); }
    }

    // One line per session is enough to leave a trace in a log someone has been sent.
    private void LogStorageRefusal(string key)
    {
        if (_refusalLogged)
        {
            return;
        }

        _refusalLogged = true;

        try
        {
            var path = Path.Combine(AppPaths.LogsDir, "security.log");
            File.AppendAllText(path,
                $"{DateTime.Now:u}  writes refused - build {GetBuildDate()} is newer than " +
                $"this licence's support cover. First key refused: {key}{Environment.NewLine}");
        }
        catch
        {
            // Nowhere to write is not worth an error of its own.
        }
    }

    private void LogStorageFailure(string verb, Exception ex)
    {
        try
        {
            var errors = Path.Combine(AppPaths.LogsDir, "storage-errors.log");

            File.AppendAllText(errors,
                $"{DateTime.Now:u}  {verb} failed: {ex}{Environment.NewLine}");
        }
        catch
        {
            // Swallow logging errors - they must not feed back into the app.
        }
    }

    private void LogSecurityEvent(string message)
    {
        try
        {
            var path = Path.Combine(AppPaths.LogsDir, "security.log");

            File.AppendAllText(path,
                $"{DateTime.Now:u}  {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public string GetLicenceJson()
    {
        // On a client counter the main counter's licence is what counts, so its answer is used when it gives one.
        if (_store is RemoteBookStore remote)
        {
            var fromDesk = remote.LicenceJson();
            if (!string.IsNullOrWhiteSpace(fromDesk) && fromDesk.TrimStart().StartsWith("{"))
            {
                return fromDesk;
            }
        }

        var licence = _licenceService.Current;
        var status = _licenceService.Status;

        var dto = licence is null || status is null
            ? new LicenceInfoDto(
                Licensed: false, Edition: "", ShopName: "", LicenceId: "",
                SupportExpiresOn: null, SupportState: "Trial",
                CanCreateEntries: _trial.IsExpired == false, Features: Array.Empty<string>(),
                Message: _trial.Message,
                Trial: true, TrialDaysLeft: _trial.DaysLeft,
                TrialExpiresOn: _trial.ExpiresOn.ToString("yyyy-MM-dd"),
                StatusLine: _trial.StatusLine,
                TrialEarliestEntryDate: _trial.EarliestEntryDate.ToString("yyyy-MM-dd"),
                TrialMaxRangeDays: 14,
                TrialTampered: _trial.Tampered,
                TrialAnchorsFound: _trial.AnchorsFound,
                CanWrite: !_trial.IsExpired,
                EffectiveEdition: Renvivo.Licensing.Domain.Edition.Community.ToString(),
                Stage: LadderStage.Ok.ToString(),
                CanModify: !_trial.IsExpired,
                SilverWritable: !_trial.IsExpired,
                ExtraUsers: 0,
                MaxCompanies: 0)
            : new LicenceInfoDto(
                Licensed: true,
                Edition: licence.Edition.ToString(),
                ShopName: licence.ShopName,
                LicenceId: licence.LicenceId,
                SupportExpiresOn: licence.SupportExpiresOn.ToString("yyyy-MM-dd"),
                SupportState: status.SupportState.ToString(),
                CanCreateEntries: status.CanCreateEntries,
                Features: status.AvailableFeatures.ToArray(),
                Message: status.CustomerMessage,
                Trial: false,
                TrialDaysLeft: 0,
                TrialExpiresOn: null,
                StatusLine: null,
                TrialEarliestEntryDate: null,
                TrialMaxRangeDays: 0,
                TrialTampered: false,
                TrialAnchorsFound: 0,
                CanWrite: status.CanCreateEntries,
                EffectiveEdition: status.EffectiveEdition.ToString(),
                Stage: status.Stage.ToString(),
                CanModify: status.CanEditOrDelete,
                SilverWritable: status.SilverFeaturesWritable,
                ExtraUsers: status.ExtraUsersAllowed,
                MaxCompanies: status.MaxCompanies == int.MaxValue ? 0 : status.MaxCompanies);

        return JsonSerializer.Serialize(dto, LicenceJsonOptions);
    }

    public async Task<string> ActivateLicence(string licenceId, string activationKey)
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var ver = v?.ToString() ?? "1.0.0";
        var (ok, message) = await _licenceService.ActivateAsync(licenceId, activationKey, ver);
        return JsonSerializer.Serialize(new { ok, message }, LicenceJsonOptions);
    }

    /// <summary>
    /// The short code a shop is registered against, as the formatted string ready to be read out or sent. Empty when the hardware could not be read.
    /// </summary>
    public string GetMachineCode()
    {
        try
        {
            var hardware = MachineFingerprint.Collect();
            var signals = new Dictionary<string, string>
            {
                ["mb"] = hardware.MotherboardSerial,
                ["disk"] = hardware.DiskSerial,
                ["mac"] = hardware.MacAddress,
                ["cpu"] = hardware.CpuId,
            };
            return Renvivo.Licensing.Domain.MachineCode.Build(signals);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Company names already on this machine, read from the books themselves rather than held here.
    /// </summary>
    private List<string> CompanyNamesFromBooks()
    {
        var names = new List<string>();
        try
        {
            var raw = _store.Get("meta");
            if (string.IsNullOrWhiteSpace(raw)) return names;
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("companies", out var companies)) return names;
            foreach (var c in companies.EnumerateArray())
            {
                if (c.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name) names.Add(name);
            }
        }
        catch { }
        return names;
    }

    /// <summary>
    /// Where this install stands in the registration cycle, for the screen that tells the owner. It only renders the state the registration service evaluates.
    /// </summary>
    public string GetRegistrationJson()
    {
        var machineCode = GetMachineCode();
        var licence = _licenceService.Current;
        var result = _registration.Evaluate(licence, machineCode, CompanyNamesFromBooks());

        var dto = new RegistrationDto(
            Stage: result.Stage.ToString(),
            CanCreate: result.CanCreate,
            CanModify: result.CanModify,
            MachineMatches: result.MachineMatches,
            CompanyMatches: result.CompanyMatches,
            SignalsMatched: result.SignalsMatched,
            SignalsIssued: result.SignalsIssued,
            DaysSinceMismatch: result.DaysSinceMismatch,
            DaysLeftInStage: result.DaysLeftInStage,
            Headline: result.Headline,
            Detail: result.Detail,
            MachineCode: MachineCode.Format(machineCode),

            Licensed: licence is not null,
            RegisteredCompany: licence?.RegisteredCompanyName ?? licence?.ShopName,
            CustomerName: licence?.CustomerName,
            Edition: licence?.Edition.ToString(),
            LicenceId: licence?.LicenceId,
            Gstin: licence?.Gstin,
            Address: licence?.Address,
            Phone: licence?.Phone,
            Email: licence?.Email,
            SupportExpiresOn: licence?.SupportExpiresOn.ToString("yyyy-MM-dd"),
            Seats: licence?.MaxActivations ?? 0,
            ExtraUsers: licence?.ExtraUsers ?? 0,
            MaxCompanies: licence?.MaxCompanies ?? 0);

        return JsonSerializer.Serialize(dto, LicenceJsonOptions);
    }

    /// <summary>
    /// Ask for a licence file and carry out whatever it says - install, extend support, or upgrade.
    /// </summary>
    public string ImportLicenceFile()
    {
        return _window.Dispatcher.Invoke(() =>
        {
            var result = LicenceImport.FromFileDialog(_window, _appDataDir);

            if (!result.Ok && result.Error.Length > 0)
            {
                LogStorageFailure("licence import", new Exception(result.Error));
            }

            // The company name comes back so the activation box can be filled in.
            return JsonSerializer.Serialize(new { ok = result.Ok, error = result.Error, company = result.Company },
                LicenceJsonOptions);
        });
    }

    /// <summary>
    /// Ask for a PIN reset file and check that it is genuine. This does NOT clear the PIN - the verdict is shown and the renderer carries out the removal. The returned json is {ok, error, issuedTo, expiresOn}.
    /// </summary>
    public string ImportPinResetFile()
    {
        var picked = _window.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open the reset file sent by RENVIVO",
                Filter = "KhataGST reset file (*.reset)|*.reset|All files (*.*)|*.*",
                CheckFileExists = true,
            };

            return dlg.ShowDialog(_window) == true ? dlg.FileName : null;
        });

        // Cancelled is not an error to report - but the renderer asked, so it gets an answer it can act on.
        return picked is null ? ResetFailure("") : VerifyPinResetFile(picked);
    }

    /// <summary>
    /// Verify one reset file and come back with the verdict, leaving the file where it is.
    /// </summary>
    public string VerifyPinResetFile(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);

            // A licence file is told apart before verifying, so the user hears that it is the wrong kind of file.
            if (bytes.Length >= 4
                && bytes[0] == 'A' && bytes[1] == 'K' && bytes[2] == 'L'
                && char.IsDigit((char)bytes[3]))
            {
                return ResetFailure("That is your licence file, not a reset file. A "
                    + "licence goes in under Help > Registration. Ask us for a reset "
                    + "file — it is a different, smaller file ending .reset.");
            }

            var token = ResetToken.FromFileText(System.Text.Encoding.UTF8.GetString(bytes));
            var result = ResetToken.Verify(token, _licenceService.TrustedPublicKeys, GetMachineCode(), _registration.Today, out var payload);

            if (result != ResetTokenResult.Valid)
            {
                LogSecurityEvent($"PIN reset file refused — {result}");
                return ResetFailure(ExplainReset(result));
            }

            LogSecurityEvent($"PIN reset file accepted — issued {payload!.IssuedOn:yyyy-MM-dd} to "
                + $"\"{payload.IssuedTo ?? "-"}\", expires {payload.ExpiresOn:yyyy-MM-dd}, "
                + $"ref {payload.Nonce}");
            return JsonSerializer.Serialize(new { ok = true, error = "", issuedTo = payload.IssuedTo, expiresOn = payload.ExpiresOn.ToString("yyyy-MM-dd") }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            return ResetFailure("That file could not be read. " + ex.Message);
        }
    }

    private string ResetFailure(string error)
    {
        return JsonSerializer.Serialize(new { ok = false, error, issuedTo = (string?)null, expiresOn = (string?)null }, LicenceJsonOptions);
    }

    private static string ExplainReset(ResetTokenResult r) => r switch
    {
        ResetTokenResult.WrongMachine =>
            "This reset file was made for a different computer. Read us the "
            + "registration code shown on this screen and we will send one for this machine.",
        ResetTokenResult.Expired =>
            "This reset file has expired. Please ask us for a fresh one — it only "
            + "takes a moment.",
        ResetTokenResult.WrongToken =>
            "That is not a reset file. A licence file (.lic) goes in under "
            + "Registration, not here.",
        ResetTokenResult.TooNew =>
            "This reset file was made for a newer version of KhataGST. Please update, "
            + "then try again.",
        ResetTokenResult.Tampered =>
            "This reset file is not genuine, or it was altered on the way. Please "
            + "ask us for a fresh one.",
        _ => "That file is not a KhataGST reset file.",
    };
    /// <summary>
    /// Show the system print dialog. Fallback for when the in-app preview cannot be shown.
    /// </summary>
    public void ShowPrintDialog()
    {
        _window.Dispatcher.Invoke(() =>
        {
            try
            {
                _window.Web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            }
            catch (Exception ex)
            {
                ShowError("Could not open the print dialog.", ex);
            }
        });
    }

    /// <summary>
    /// A short label for a page size given in inches, naming the common sheets and narrow rolls.
    /// </summary>
    public static string PaperLabel(double wInches, double hInches)
    {
        var w = (int)Math.Round(wInches * 25.4);
        var h = (int)Math.Round(hInches * 25.4);
        var size = $"{w} × {h} mm";
        if (w == 210 && h == 297) return "A4 — " + size;
        if (w == 297 && h == 210) return "A4 landscape — " + size;
        if (w == 148 && h == 210) return "A5 — " + size;
        if (w == 210 && h == 148) return "A5 landscape — " + size;
        if (w <= PrinterSetup.RollMaxWidthMm) return "Roll — " + size;
        return size;
    }

    /// <summary>
    /// Print settings for the paper asked for, fitted to the named printer's limits when there is one. With no paper asked for, an A4 page with margins of about 10mm.
    /// </summary>
    private CoreWebView2PrintSettings A4Settings(string? paperJson = null, string? printer = null)
    {
        var settings = _window.Web.CoreWebView2.Environment.CreatePrintSettings();
        var paper = PaperSpec.Parse(paperJson);

        if (paper is not null)
        {
            var (w, h) = PrinterPaper.Fit(paper.WMm, paper.HMm,
                string.IsNullOrWhiteSpace(printer) ? null : PrinterPaper.Read(printer));
            settings.PageWidth = w / 25.4;
            settings.PageHeight = h / 25.4;
            var margin = paper.MarginMm / 25.4;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = margin;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return settings;
        }

        settings.PageWidth = 8.268;
        settings.PageHeight = 11.693;
        settings.MarginTop = 0.4;
        settings.MarginBottom = 0.4;
        settings.MarginLeft = 0.4;
        settings.MarginRight = 0.4;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        return settings;
    }

    /// <summary>
    /// Render the document to a temp PDF at the asked paper size, then show it in an in-app preview window. The system print dialog is the fallback when the preview cannot be shown.
    /// </summary>
    public void ShowPrintPreview(string suggestedName, string paperJson = "")
    {
        _ = _window.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var env = _window.WebEnvironment;

                if (env is null)
                {
                    ShowPrintDialog();
                    return;
                }

                var temp = Path.Combine(Path.GetTempPath(),
                    $"khatagst-preview-{Guid.NewGuid():N}.pdf");

                var settings = A4Settings(paperJson);

                var ok = await _window.Web.CoreWebView2.PrintToPdfAsync(temp, settings);

                if (!ok)
                {
                    ShowPrintDialog();
                    return;
                }

                var name = string.IsNullOrWhiteSpace(suggestedName) ? "KhataGST.pdf" : suggestedName;
                var setup = PrinterSetup.Load(_appDataDir);
                var preferredPrinter = setup.PrinterFor(PaperSpec.Parse(paperJson)?.WMm ?? 0);

                new PrintPreviewWindow(env, temp, name,
                    PaperLabel(settings.PageWidth, settings.PageHeight),
                    preferredPrinter,
                    settings.PageWidth, settings.PageHeight)
                {
                    Owner = _window,
                }.Show();
            }
            catch (Exception ex)
            {
                LogStorageFailure("print preview", ex);
                ShowPrintDialog();
            }
            finally
            {
                await SignalPrintFinished();
            }
        });
    }

    /// <summary>
    /// Release the renderer's print lock by firing afterprint, as if the browser's print dialog had closed.
    /// </summary>
    private async Task SignalPrintFinished()
    {
        try
        {
            var coreWebView = _window.Web?.CoreWebView2;
            if (coreWebView is null) return;

            await coreWebView.ExecuteScriptAsync("window.dispatchEvent(new Event('afterprint'))");
        }
        catch (Exception ex)
        {
            LogStorageFailure("print finished signal", ex);
        }
    }

    /// <summary>
    /// Save the document as a PDF where the user chooses.
    /// </summary>
    public async Task<string> SavePdf(string suggestedName, string paperJson = "")
    {
        string? path;

        try
        {
            path = await _window.Dispatcher.Invoke(async () =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save this as a PDF",
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "KhataGST.pdf" : suggestedName,
                    Filter = "PDF document (*.pdf)|*.pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (dlg.ShowDialog(_window) != true)
                {
                    return "";
                }

                var ok = await _window.Web.CoreWebView2.PrintToPdfAsync(dlg.FileName, A4Settings(paperJson));
                return ok ? dlg.FileName : "";
            });
        }
        catch (Exception ex)
        {
            LogStorageFailure("save pdf", ex);
            return JsonSerializer.Serialize(new { ok = false, path = "", error = ex.Message },
                LicenceJsonOptions);
        }

        if (path.Length == 0)
        {
            return JsonSerializer.Serialize(new { ok = false, path = "", error = "" }, LicenceJsonOptions);
        }

        return JsonSerializer.Serialize(new { ok = true, path, error = "" }, LicenceJsonOptions);
    }

    /// <summary>
    /// Make the bill's PDF into a link and hand it back. The PDF is printed to a temp file, handed to BillShare, and deleted afterwards.
    /// </summary>
    public async Task<string> ShareBillPdf(string suggestedName, string paperJson = "")
    {
        var temp = Path.Combine(Path.GetTempPath(), $"khatagst-share-{Guid.NewGuid():N}.pdf");
        try
        {
            var ok = await _window.Dispatcher.Invoke(async () =>
                await _window.Web.CoreWebView2.PrintToPdfAsync(temp, A4Settings(paperJson)));

            if (!ok)
            {
                return JsonSerializer.Serialize(new { ok = false, url = "", error = "Could not prepare the bill." }, LicenceJsonOptions);
            }

            var result = await BillShare.UploadAndLink(temp, suggestedName, _licenceService.Current?.LicenceId, GetMachineCode());
            return JsonSerializer.Serialize(new { ok = result.Ok, url = result.Url, error = result.Error }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("share bill pdf", ex);
            return JsonSerializer.Serialize(new { ok = false, url = "", error = "Could not send the bill." }, LicenceJsonOptions);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// The printers Windows knows, with the default named. On failure the caller gets the reason rather than a blank list.
    /// </summary>
    public async Task<string> ListPrinters()
    {
        try
        {
            var (printers, def) = await Task.Run(InstalledPrinters);

            return JsonSerializer.Serialize(new { ok = true, printers, defaultPrinter = def, error = "" }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("list printers", ex);
            return JsonSerializer.Serialize(new { ok = false, printers = new List<PrinterRow>(), defaultPrinter = "", error = ex.Message }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// What a printer can take, asked from the driver itself. With no printer named, the roll printer, then the main printer, then the default usable one.
    /// </summary>
    public async Task<string> PrinterLimits(string printer = "")
    {
        try
        {
            var name = (printer ?? "").Trim();
            if (name.Length == 0)
            {
                var setup = PrinterSetup.Load(_appDataDir);
                name = setup.RollPrinter;
                if (string.IsNullOrWhiteSpace(name)) name = setup.Printer;
                if (string.IsNullOrWhiteSpace(name)) name = DefaultUsablePrinter();
            }

            var limits = await Task.Run(() => PrinterPaper.Read(name));

            return JsonSerializer.Serialize(new
            {
                ok = true,
                printer = limits.Printer,
                minWMm = limits.MinWMm, minHMm = limits.MinHMm,
                maxWMm = limits.MaxWMm, maxHMm = limits.MaxHMm,
                printableWMm = limits.PrintableWMm, originXMm = limits.OriginXMm,
                known = limits.Known, continuousRoll = limits.IsContinuousRoll,
                error = ""
            }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("printer limits", ex);
            return JsonSerializer.Serialize(new
            {
                ok = false, printer = "",
                known = false, continuousRoll = false, error = ex.Message
            }, LicenceJsonOptions);
        }
    }

    private static (List<PrinterRow> printers, string def) InstalledPrinters()
    {
        var rows = new List<PrinterRow>();
        var def = "";

        try { using var queue = System.Printing.LocalPrintServer.GetDefaultPrintQueue(); def = queue?.FullName ?? ""; }
        catch { /* no default is a legitimate answer */ }

        using var server = new System.Printing.LocalPrintServer();

        foreach (var q in server.GetPrintQueues(
            new[] { System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections }))
        {
            try
            {
                var name = q.FullName;
                if (string.IsNullOrWhiteSpace(name)) continue;

                var offline = false;
                try { offline = q.IsOffline; } catch { }

                rows.Add(new PrinterRow
                {
                    Name = name,
                    IsDefault = string.Equals(name, def, StringComparison.OrdinalIgnoreCase),
                    Offline = offline,
                    WritesToFile = WritesToAFile(name)
                });
            }
            catch { /* one unreadable queue does not hide the others */ }
            finally
            {
                try { q.Dispose(); } catch { }
            }
        }

        rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return (rows, def);
    }

    public string GetPrintSetup()
    {
        var s = PrinterSetup.Load(_appDataDir);
        return JsonSerializer.Serialize(new { ok = true, mode = s.Mode, printer = s.Printer, rollPrinter = s.RollPrinter, direct = s.Direct },
            LicenceJsonOptions);
    }

    public string SavePrintSetup(string json)
    {
        try
        {
            var s = PrinterSetup.FromJson(json);
            s.Save(_appDataDir);

            return JsonSerializer.Serialize(new { ok = true, mode = s.Mode, printer = s.Printer, rollPrinter = s.RollPrinter, direct = s.Direct, error = "" },
                LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("save printer setup", ex);
            return Fail(ex.Message);
        }
    }

    private static string DefaultUsablePrinter()
    {
        try
        {
            var all = InstalledPrinters().printers;

            // A file writer or an offline printer is no use here. Failing to no printer at all lets the caller say so.
            var usable = all.FindAll(p => !p.WritesToFile && !p.Offline);
            var def = usable.Find(p => p.IsDefault)?.Name;
            return def ?? (usable.Count > 0 ? usable[0].Name : "");
        }
        catch { return ""; }
    }

    // Matched on the name. Deliberately short: only printers that cannot print anything else are listed.
    private static readonly string[] FileBoundPrinters =
        ["Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax"];

    private static bool WritesToAFile(string printer) =>
        Array.Exists(FileBoundPrinters, n => printer.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Print the bill straight to a named printer, no dialog. The page is fitted to the printer's limits first.
    /// </summary>
    public async Task<string> PrintDirect(string paperJson = "", string printerOverride = "")
    {
        var captured = false;

        try
        {
            var setup = PrinterSetup.Load(_appDataDir);
            var paper = PaperSpec.Parse(paperJson);
            var printer = (printerOverride ?? "").Trim();
            if (printer.Length == 0) printer = setup.PrinterFor(paper?.WMm ?? 0);

            if (string.IsNullOrWhiteSpace(printer))
            {
                printer = DefaultUsablePrinter();
            }

            if (string.IsNullOrWhiteSpace(printer))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false, printer = "", noPrinter = true,
                    error = ""
                }, LicenceJsonOptions);
            }

            // One print at a time, checked here so it covers every caller at once.
            if (_printing)
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false, printer,
                    error = "A print is already running. Try again in a moment."
                }, LicenceJsonOptions);
            }

            _printing = true;
            CoreWebView2PrintStatus status;

            try
            {
                var printing = _window.Dispatcher.Invoke(() =>
                {
                    var settings = A4Settings(paperJson, printer);
                    settings.PrinterName = printer;
                    settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
                    return _window.Web.CoreWebView2.PrintAsync(settings);
                });

                if (await Task.WhenAny(printing, Task.Delay(PrintWaitMs)) != printing)
                {
                    return JsonSerializer.Serialize(new
                    {
                        ok = false, printer,
                        error = "'" + printer + "' did not answer. Check it is switched on and connected, or choose another in Settings, Printer setup."
                    }, LicenceJsonOptions);
                }

                status = await printing;
            }
            finally
            {
                _printing = false;
            }

            if (status == CoreWebView2PrintStatus.Succeeded)
            {
                captured = true;

                return JsonSerializer.Serialize(new { ok = true, printer, error = "" }, LicenceJsonOptions);
            }

            var why = status == CoreWebView2PrintStatus.PrinterUnavailable
                ? "'" + printer + "' is not available. Check it is switched on, or choose another in Settings, Printer setup."
                : WritesToAFile(printer)
                    ? "'" + printer + "' writes to a file and asks for a file name, so nothing can be sent to it without a window. Use Save PDF, or choose a real printer in Settings, Printer setup."
                    : "The printer refused the document.";

            return JsonSerializer.Serialize(new { ok = false, printer, error = why }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("direct print", ex);
            return JsonSerializer.Serialize(new { ok = false, printer = "", error = ex.Message },
                LicenceJsonOptions);
        }
        finally
        {
            // Only a print that went through releases the renderer's print lock here.
            if (captured)
                await SignalPrintFinished();
        }
    }

    /// <summary>
    /// Open a file in the operating system - the file the user has just saved.
    /// </summary>
    public void OpenFile(string path)
    {
        try
        {
            if (File.Exists(path)) MainWindow.OpenInSystemBrowser(path);
        }
        catch { /* the save already succeeded; not being able to open it afterwards is not an error anyone can act on */ }
    }

    public string SaveTextFile(string suggestedName, string filter, string content)
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = suggestedName,
                    Filter = string.IsNullOrWhiteSpace(filter) ? "All files (*.*)|*.*" : filter,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (dlg.ShowDialog(_window) != true)
                {
                    return "";
                }

                File.WriteAllText(dlg.FileName, content);
                return dlg.FileName;
            }
            catch (Exception ex)
            {
                ShowError("Could not save the file.", ex);
                return "";
            }
        });
    }

    public string SaveBinaryFile(string suggestedName, string filter, string base64Content)
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = suggestedName,
                    Filter = string.IsNullOrWhiteSpace(filter) ? "All files (*.*)|*.*" : filter,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (dlg.ShowDialog(_window) != true)
                {
                    return "";
                }

                File.WriteAllBytes(dlg.FileName, Convert.FromBase64String(base64Content));
                return dlg.FileName;
            }
            catch (Exception ex)
            {
                ShowError("Could not save the file.", ex);
                return "";
            }
        });
    }

    public string OpenTextFile(string filter)
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = string.IsNullOrWhiteSpace(filter) ? "All files (*.*)|*.*" : filter,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (dlg.ShowDialog(_window) != true)
                {
                    return "";
                }

                return File.ReadAllText(dlg.FileName);
            }
            catch (Exception ex)
            {
                ShowError("Could not open the file.", ex);
                return "";
            }
        });
    }

    // ------------------------------------------------------------------
    // Bill scanning. A photograph or PDF of a bill becomes a draft to work from - nothing is saved here.
    // ------------------------------------------------------------------

    public Task<string> ScanPurchaseBill()
    {
        return ScanDocument("Choose the supplier's bill");
    }

    /// <summary>
    /// Supplier templates to use for the next scan only. Returns how many were read.
    /// </summary>
    public string SetScanTemplate(string templateJson)
    {
        _scanTemplates = BillScan.SupplierTemplate.ManyFromJson(templateJson);
        return _scanTemplates.Count.ToString();
    }

    public Task<string> ScanCustomerOrder()
    {
        return ScanDocument("Choose the customer's order");
    }

    private async Task<string> ScanDocument(string title)
    {
        var path = _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = title,
                    Filter = "Bills (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|"
                           + "PDF (*.pdf)|*.pdf|Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };

                return dlg.ShowDialog(_window) == true ? dlg.FileName : "";
            }
            catch { return ""; }
        });

        if (string.IsNullOrEmpty(path)) return "";

        // Taken and cleared here, so one set of templates serves one scan.
        var templates = _scanTemplates;
        _scanTemplates = null;

        return await Task.Run(() =>
            new BillScan.BillScanService(AppPaths.AppRoot, templates).ScanToJson(path));
    }

    // ------------------------------------------------------------------
    // Backups. Copies of the books, kept beside them, in a second folder, in the protected vault, on a pen drive or sent by mail.
    // ------------------------------------------------------------------

    /// <summary>
    /// The folder new backups go in: a Backups folder beside the books.
    /// </summary>
    private string PrimaryBackupDir => Path.Combine(GetBooksFolder(), "Backups");

    // A plain text pointer to the second backup folder, kept in the app's data folder.
    private const string BackupPointerFile = "backupdir.txt";

    /// <summary>
    /// Backups older than this many days are pruned.
    /// </summary>
    private const int KeepDays = 30;

    /// <summary>
    /// The protected backup folder, logging what it does to the security log.
    /// </summary>
    private BackupVault Vault => new(GetBooksFolder(), AppPaths.AppRoot,
        m => LogSecurityEvent("vault: " + m));

    /// <summary>
    /// Also into the vault, when there is one. Best-effort: the main backup already exists, so a failure here is only logged.
    /// Returns the copy's path, or null when it was not written.
    /// </summary>
    private string? CopyToVault(string source)
    {
        try
        {
            var dir = Vault.EnsureReady();
            if (dir is null || !File.Exists(source)) return null;
            var to = Path.Combine(dir, Path.GetFileName(source));
            File.Copy(source, to, overwrite: true);
            return to;
        }
        catch (Exception ex) { LogSecurityEvent("vault copy skipped: " + ex.Message); return null; }
    }

    /// <summary>
    /// Where the vault is, whether it exists, how many snapshots it holds and when the newest was written.
    /// </summary>
    public string GetVaultInfo()
    {
        try
        {
            var vault = Vault;
            var folder = vault.Folder;
            var snaps = vault.Snapshots();
            var newest = snaps.Count > 0 ? snaps[0].LastWriteTime.ToString("yyyy-MM-dd HH:mm") : "";

            return JsonSerializer.Serialize(new
            {
                path = folder ?? "",
                available = folder is not null && Directory.Exists(folder),
                count = snaps.Count,
                newest
            }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new
            {
                path = "",
                available = false,
                count = 0,
                newest = "",
                error = ex.Message
            }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// The owner lifts the protection on the vault folder.
    /// </summary>
    public string UnlockVault()
    {
        if (!OwnerOnly("Unlocking the protected backup folder", out var why))
            return JsonSerializer.Serialize(new { ok = false, error = why }, LicenceJsonOptions);

        try
        {
            var ok = Vault.Unlock();
            LogSecurityEvent(ok
                ? "the protected backup folder was unlocked and unhidden by the owner"
                : "the protected backup folder could not be unlocked");

            return JsonSerializer.Serialize(new
            {
                ok,
                path = Vault.Folder ?? "",
                error = ok ? "" : "Windows would not lift the protection on that folder."
            }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Where the second copy is written to, when one is set. Empty string means "not set".
    /// </summary>
    public string GetSecondBackupFolder()
    {
        try
        {
            var pointer = Path.Combine(_appDataDir, BackupPointerFile);
            return File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Empty clears the setting. A folder that cannot be written to is refused.
    /// </summary>
    public bool SetSecondBackupFolder(string folder)
    {
        try
        {
            folder = (folder ?? "").Trim();
            var pointer = Path.Combine(_appDataDir, BackupPointerFile);

            if (folder.Length == 0)
            {
                if (File.Exists(pointer)) File.Delete(pointer);
                return true;
            }

            if (!DataLocation.IsWritable(folder)) return false;

            File.WriteAllText(pointer, folder);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// One company, into a .anedsave. `manifestJson` carries the renderer's own record about that company and is stored as given.
    /// </summary>
    public string ExportCompanyBackup(string companyId, string suggestedName, string manifestJson)
    {
        if (!OwnerOnly("Saving a company backup", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            var to = _window.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save a backup of this company",
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "company.anedsave" : suggestedName,
                    Filter = BackupFileFilter("company"),
                    InitialDirectory = Directory.Exists(PrimaryBackupDir)
                        ? PrimaryBackupDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                return dlg.ShowDialog(_window) == true ? dlg.FileName : "";
            });

            if (to.Length == 0)
            {
                return JsonSerializer.Serialize(new { ok = false, path = "", error = "" }, LicenceJsonOptions);
            }

            _localStore!.ExportCompany(companyId, manifestJson, to);
            return JsonSerializer.Serialize(new { ok = true, path = to, error = "" }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("company backup", ex);
            return JsonSerializer.Serialize(new { ok = false, path = "", error = ex.Message }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// One year of one company, into a .anedsave.
    /// </summary>
    public string ExportYearBackup(string companyId, string year, string suggestedName, string manifestJson)
    {
        if (!OwnerOnly("Saving a year backup", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            var to = _window.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save a backup of " + year,
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "year.anedsave" : suggestedName,
                    Filter = BackupFileFilter("year"),
                    InitialDirectory = Directory.Exists(PrimaryBackupDir)
                        ? PrimaryBackupDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                return dlg.ShowDialog(_window) == true ? dlg.FileName : "";
            });

            if (to.Length == 0)
            {
                return JsonSerializer.Serialize(new { ok = false, path = "", error = "" }, LicenceJsonOptions);
            }

            _localStore!.ExportCompanyYear(companyId, year, manifestJson, to);
            return JsonSerializer.Serialize(new { ok = true, path = to, error = "" }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("year backup", ex);
            return JsonSerializer.Serialize(new { ok = false, path = "", error = ex.Message }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Ask for a company backup file to restore. Empty string on cancel.
    /// </summary>
    public string PickCompanyBackupFile()
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose the company backup to restore",
                    Filter = BackupFileFilter("company"),
                    InitialDirectory = Directory.Exists(PrimaryBackupDir)
                        ? PrimaryBackupDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                return dlg.ShowDialog(_window) == true ? dlg.FileName : "";
            }
            catch (Exception ex)
            {
                ShowError("Could not open the file picker.", ex);
                return "";
            }
        });
    }

    /// <summary>
    /// What the backup file says about itself, without importing it yet.
    /// </summary>
    public string ReadCompanyBackupManifest(string path)
    {
        if (!OwnerOnly("Reading a backup file", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            var manifestJson = _localStore!.ReadCompanyManifest(path);
            return "{\"ok\":true,\"manifest\":" + manifestJson + ",\"error\":\"\"}";
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, manifest = (object?)null, error = ex.Message },
                LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Import a company backup and report its manifest and how many rows came in.
    /// </summary>
    public string ImportCompanyBackup(string path)
    {
        if (!OwnerOnly("Restoring a company", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            var manifestJson = _localStore!.ImportCompany(path, out var rows);
            return "{\"ok\":true,\"manifest\":" + manifestJson + ",\"rows\":" + rows + ",\"error\":\"\"}";
        }
        catch (Exception ex)
        {
            LogStorageFailure("company restore", ex);
            return JsonSerializer.Serialize(new { ok = false, manifest = (object?)null, rows = 0, error = ex.Message },
                LicenceJsonOptions);
        }
    }

    /// <summary>
    /// One snapshot per day under a fixed name, so today's copy overwrites itself. Written to the backup folder, copied into the vault, and also written to the second folder when one is set.
    /// </summary>
    public string BackupNow()
    {
        if (!OwnerOnly("Backing up", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        var name = "khatagst-" + DateTime.Now.ToString("yyyy-MM-dd") + ".anedsave";
        var path = "";
        var secondPath = "";
        var vaultPath = "";
        var error = "";

        try
        {
            var target = Path.Combine(PrimaryBackupDir, name);
            _localStore!.BackupTo(target);
            Prune(PrimaryBackupDir);

            path = target;
            vaultPath = CopyToVault(target) ?? "";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        var second = GetSecondBackupFolder();
        if (second.Length > 0)
        {
            try
            {
                var target = Path.Combine(second, name);
                _localStore!.BackupTo(target);
                Prune(second);
                secondPath = target;
            }
            catch (Exception ex)
            {
                // The first copy already exists - do not turn the whole backup into an error just because only the second one failed.
                if (error.Length == 0 && path.Length == 0)
                {
                    error = ex.Message;
                }
            }
        }

        return JsonSerializer.Serialize(new
        {
            ok = path.Length > 0 || secondPath.Length > 0,
            primary = path,
            second = secondPath,
            vault = vaultPath,
            scope = "all",
            // Offered back so the caller can say which companies the backup holds.
            companies = CompanyNames(),
            error
        }, LicenceJsonOptions);
    }

    // ------------------------------------------------------------------
    // Copies that leave the building: a removable drive, or a copy sent by e-mail.
    // ------------------------------------------------------------------

    /// <summary>
    /// The state of the removable-drive backups.
    /// </summary>
    public string GetOffsiteState() => OffsiteBackup.StateJson(AppPaths.ConfigDir);

    /// <summary>
    /// E-mail backup - a copy sent as a file attachment.
    /// </summary>
    public string GetMailBackupSettings() => MailBackup.SettingsJson(AppPaths.ConfigDir);

    /// <summary>
    /// When the mail backup last ran and when the next one is due.
    /// </summary>
    public string GetMailBackupState() => MailBackup.StateJson(AppPaths.ConfigDir);

    public bool SetMailBackupSettings(string host, int port, bool ssl, string user,
        string password, string from, string to, bool enabled, int everyDays)
    {
        if (!OwnerOnly("Changing backup settings", out var why)) return false;
        try
        {
            MailBackup.Save(AppPaths.ConfigDir, host, port, ssl, user, password,
                from, to, enabled, everyDays);
            return true;
        }
        catch (Exception ex) { LogStorageFailure("mail backup settings", ex); return false; }
    }

    public bool ForgetMailBackup()
    {
        if (!OwnerOnly("Changing backup settings", out var why)) return false;
        try { MailBackup.Forget(AppPaths.ConfigDir); return true; } catch { return false; }
    }

    public string SendMailBackupTest()
    {
        if (!OwnerOnly("Sending a test message", out var why))
            return JsonSerializer.Serialize(new { ok = false, error = why }, LicenceJsonOptions);
        var err = MailBackup.Send(AppPaths.ConfigDir, "", true);
        return JsonSerializer.Serialize(new { ok = err.Length == 0, error = err }, LicenceJsonOptions);
    }

    public string SendMailBackupNow()
    {
        if (!OwnerOnly("Backing up", out var why))
            return JsonSerializer.Serialize(new { ok = false, error = why }, LicenceJsonOptions);
        try
        {
            var name = "khatagst-" + DateTime.Now.ToString("yyyy-MM-dd") + ".anedsave";
            var target = Path.Combine(PrimaryBackupDir, name);
            _localStore!.BackupTo(target);

            var err = MailBackup.Send(AppPaths.ConfigDir, target, false);
            return JsonSerializer.Serialize(new { ok = err.Length == 0, error = err },
                LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("mail backup", ex);
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message },
                LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Run when the app starts - quietly, off the UI thread, and only when a mail backup is due. Failures are logged.
    /// </summary>
    public void SendMailBackupIfDue()
    {
        try
        {
            if (!MailBackup.IsDue(AppPaths.ConfigDir)) return;
            _ = Task.Run(() =>
            {
                try { SendMailBackupNow(); }
                catch (Exception ex) { LogStorageFailure("weekly mail backup", ex); }
            });
        }
        catch { /* a bad config file must not stop the app opening */ }
    }

    /// <summary>
    /// Backup to a removable drive: a backup is made locally first, then copied there.
    /// </summary>
    public string BackupToDrive(string driveRoot)
    {
        if (!OwnerOnly("Backing up", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            // The dated name, so a drive keeps a run of days rather than only the most recent one.
            var name = "khatagst-" + DateTime.Now.ToString("yyyy-MM-dd") + ".anedsave";

            var local = Path.Combine(PrimaryBackupDir, name);
            _localStore!.BackupTo(local);

            var target = OffsiteBackup.CopyTo(driveRoot, local, AppPaths.ConfigDir);

            return JsonSerializer.Serialize(new
            {
                ok = true, path = target, companies = CompanyNames(), error = ""
            }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("off-site backup", ex);
            return JsonSerializer.Serialize(new
            {
                ok = false, path = "", companies = Array.Empty<string>(), error = ex.Message
            }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Who the books hold, for showing alongside a backup's location.
    /// </summary>
    private string[] CompanyNames()
    {
        try
        {
            var meta = _localStore?.Get("meta");
            if (string.IsNullOrWhiteSpace(meta)) return Array.Empty<string>();
            using var doc = JsonDocument.Parse(meta);
            if (!doc.RootElement.TryGetProperty("companies", out var list)) return Array.Empty<string>();

            var names = new List<string>();
            foreach (var item in list.EnumerateArray())
            {
                if (item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                {
                    var text = n.GetString();
                    if (!string.IsNullOrWhiteSpace(text)) names.Add(text);
                }
            }
            return names.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// When automatic backups last ran, for Settings.
    /// </summary>
    public string GetLastBackup()
    {
        return AutoBackupService.LastRunJson(AppPaths.ConfigDir);
    }

    /// <summary>
    /// Backups are .anedsave; .db is the older backup form. The wildcard is last, for a file somebody renamed.
    /// </summary>
    private static string BackupFileFilter(string what)
    {
        return "KhataGST " + (string.IsNullOrEmpty(what) ? "" : what + " ")
            + "backup (*.anedsave)|*.anedsave|Older backup (*.db)|*.db|All files (*.*)|*.*";
    }

    private static void Prune(string dir)
    {
        try
        {
            foreach (var f in StorageNames.Files(dir, StorageNames.GlobsFor("khatagst-*", new[] { ".anedsave", ".db" })))
            {
                if ((DateTime.Now - f.LastWriteTime).TotalDays > KeepDays)
                {
                    f.Delete();
                }
            }
        }
        catch
        {
            // Keeping an old copy is harmless; a failed prune must not fail the backup.
        }
    }

    /// <summary>
    /// Whether a file is a company backup rather than a whole-books backup: it is one when its manifest can be read.
    /// </summary>
    private bool IsCompanyBackupFile(string path)
    {
        if (_localStore is null) return false;
        try
        {
            _localStore.ReadCompanyManifest(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string ListBackups()
    {
        var files = new List<BackupFileDto>();

        // Every directory a backup can be in, not just the configured one.
        var where = new List<(string, string)>
        {
            (PrimaryBackupDir, "This computer"),
            (GetSecondBackupFolder(), "Second copy"),
            (Vault.Folder ?? "", "Protected folder")
        };

        foreach (var d in OffsiteBackup.Drives())
        {
            var dir = Path.Combine(d.Root, "KhataGST-Backups");
            if (Directory.Exists(dir))
            {
                where.Add((dir, "Pen drive" + (string.IsNullOrWhiteSpace(d.Label) ? "" : " — " + d.Label)));
            }
        }

        foreach (var (dir, from) in where)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;

            try
            {
                foreach (var f in StorageNames.Files(dir, StorageNames.BackupGlobs))
                {
                    if (IsCompanyBackupFile(f.FullName))
                    {
                        continue;
                    }

                    files.Add(new BackupFileDto(
                        Path: f.FullName,
                        Name: f.Name,
                        When: f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        SizeKb: (int)Math.Round(f.Length / 1024.0),
                        Where: from
                    ));
                }
            }
            catch
            {
                // An unreadable location should not hide the others.
            }
        }

        files.Sort((a, b) => string.CompareOrdinal(b.When, a.When));
        return JsonSerializer.Serialize(files, LicenceJsonOptions);
    }

    /// <summary>
    /// Replace the books with a backup file.
    /// </summary>
    public string RestoreFromDatabase(string path)
    {
        if (!OwnerOnly("Restoring", out var why))
            return JsonSerializer.Serialize(new { ok = false, path = "", error = why }, LicenceJsonOptions);

        try
        {
            _localStore!.RestoreFrom(path);
            return JsonSerializer.Serialize(new { ok = true, error = "" }, LicenceJsonOptions);
        }
        catch (Exception ex)
        {
            LogStorageFailure("restore", ex);
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message },
                LicenceJsonOptions);
        }
    }

    public string PickBackupFile()
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose a KhataGST backup to restore",
                    Filter = BackupFileFilter(""),
                    InitialDirectory = Directory.Exists(PrimaryBackupDir)
                        ? PrimaryBackupDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                return dlg.ShowDialog(_window) == true ? dlg.FileName : "";
            }
            catch (Exception ex)
            {
                ShowError("Could not open the file picker.", ex);
                return "";
            }
        });
    }

    /// <summary>
    /// Start this same program again. Used after a restore, so every view is rebuilt from the restored file.
    /// </summary>
    public void RestartApp()
    {
        _window.Dispatcher.BeginInvoke(new Action(MainWindow.RestartApplication));
    }

    public void OpenBackupFolder()
    {
        var dir = PrimaryBackupDir;
        Directory.CreateDirectory(dir);

        MainWindow.OpenInSystemBrowser(dir);
    }

    public void OpenBooksFolder()
    {
        MainWindow.OpenInSystemBrowser(GetBooksFolder());
    }

    /// <summary>
    /// Ask for a folder rather than a file. Empty string on cancel, same as every other picker in this file.
    /// </summary>
    public string PickFolder(string title)
    {
        return _window.Dispatcher.Invoke(() =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "Choose a folder" : title,
                    Multiselect = false,
                };

                return dlg.ShowDialog(_window) == true ? dlg.FolderName : "";
            }
            catch (Exception ex)
            {
                ShowError("Could not open the folder picker.", ex);
                return "";
            }
        });
    }

    /// <summary>
    /// Open a web address in the user's own browser rather than in this window.
    /// </summary>
    public void OpenExternal(string url)
    {
        MainWindow.OpenInSystemBrowser(url);
    }

    public void OpenWhatsApp(string phone, string text)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        var enc = Uri.EscapeDataString(text ?? "");

        // whatsapp:// opens the installed desktop app. The web address is only the fallback for a machine that has no handler registered.
        try
        {
            var deep = digits.Length > 0 ? $"whatsapp://send?phone={digits}&text={enc}" : $"whatsapp://send?text={enc}";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(deep) { UseShellExecute = true });
        }
        catch
        {
            MainWindow.OpenInSystemBrowser(digits.Length > 0
                ? $"https://wa.me/{digits}?text={enc}"
                : $"https://api.whatsapp.com/send?text={enc}");
        }
    }

    public string GetCounterInfo()
    {
        try
        {
            var cfg = _window.CounterCfg;
            var owner = cfg.IsOwner;
            var extra = _window.CounterExtraUsers;

            var holders = owner
                ? _window.CounterHolders()
                    .Select(h => new { machine = h.MachineName, until = h.HeldUntil.ToLocalTime().ToString("HH:mm:ss") })
                    .ToList<object>()
                : new List<object>();

            object info = new
            {
                role = owner ? "owner" : "client",
                status = _window.CounterStatus,
                online = _window.CounterOnline,
                extraUsers = extra,
                token = owner ? cfg.Token : "",
                port = cfg.Port,
                addresses = owner
                    ? MainWindow.LanAddresses().Select(a => $"{a}:{cfg.Port}").ToList()
                    : new List<string>(),
                ownerAddress = owner ? "" : cfg.Owner,
                holders,
                inUse = holders.Count,
            };

            return JsonSerializer.Serialize(info);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { role = "owner", status = ex.Message, online = false, extraUsers = 0 });
        }
    }

    /// <summary>
    /// Connect this machine to the main counter - the Setup page. The address and pairing code the main counter shows are all that is needed. Nothing is saved until the address has answered with the pairing code.
    /// </summary>
    public string PairCounter(string address, string token)
    {
        try
        {
            var owner = CounterConfig.NormaliseOwner(address ?? "", CounterConfig.DefaultPort);
            if (owner.Length == 0)
                return Fail("That does not look like an address. It should be the main counter's number, like 192.168.1.5:8420.");

            token = (token ?? "").Trim().ToUpperInvariant();
            if (token.Length == 0) return Fail("Type the pairing code shown on the main counter.");

            using var probe = new RemoteBookStore(owner, token, null);
            var (ok, error) = probe.Hello();
            if (!ok) return Fail(error);

            var cfg = _window.CounterCfg;
            cfg.PairAsClient(owner, token);
            cfg.Save(_appDataDir);

            return JsonSerializer.Serialize(new { ok = true, restart = true, owner });
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Leave the main counter. The app restarts to take it up.
    /// </summary>
    public string UnpairCounter()
    {
        try
        {
            var cfg = _window.CounterCfg;
            cfg.Unpair();
            cfg.Save(_appDataDir);
            return JsonSerializer.Serialize(new { ok = true, restart = true });
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// A fresh pairing code on the main counter; the old one stops working.
    /// </summary>
    public string ResetCounterToken()
    {
        try
        {
            var cfg = _window.CounterCfg;
            if (cfg.IsClient) return Fail("The pairing code belongs to the main counter.");

            cfg.Token = CounterConfig.NewToken();
            cfg.Save(_appDataDir);

            return JsonSerializer.Serialize(new { ok = true, restart = true, token = cfg.Token });
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Set the pairing code to one the owner chooses. Checked and normalised here rather than stored as typed.
    /// </summary>
    public string SetCounterToken(string token)
    {
        try
        {
            var cfg = _window.CounterCfg;
            if (cfg.IsClient) return Fail("The pairing code belongs to the main counter.");

            var problem = CounterConfig.TokenProblem(token);
            if (problem is not null) return Fail(problem);

            cfg.Token = CounterConfig.NormaliseToken(token);
            cfg.Save(_appDataDir);

            return JsonSerializer.Serialize(new { ok = true, restart = true, token = cfg.Token });
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// One failure answer, {ok:false, error}, for every path that gives one.
    /// </summary>
    private static string Fail(string why) => JsonSerializer.Serialize(new { ok = false, error = why });

    public void SetTitle(string title)
    {
        _window.Dispatcher.Invoke(() => _window.Title =
            string.IsNullOrWhiteSpace(title) ? "KhataGST" : "KhataGST — " + title);
    }

    private void ShowError(string message, Exception ex)
    {
        System.Windows.MessageBox.Show(message + "\n\n" + ex.Message,
            "KhataGST", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    private static readonly JsonSerializerOptions LicenceJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // One place owns what the licence looks like to the screen.
    private sealed record LicenceInfoDto(
        bool Licensed,
        string Edition,
        string ShopName,
        string LicenceId,
        string? SupportExpiresOn,
        string SupportState,
        bool CanCreateEntries,
        string[] Features,
        string Message,
        bool Trial,
        int TrialDaysLeft,
        string? TrialExpiresOn,
        string? StatusLine,
        string? TrialEarliestEntryDate,
        int TrialMaxRangeDays,
        bool TrialTampered,
        int TrialAnchorsFound,
        bool CanWrite,
        string EffectiveEdition,
        string Stage,
        bool CanModify,
        bool SilverWritable,
        int ExtraUsers,
        int MaxCompanies);

    // Everything the registration screen shows, already worked out.
    private sealed record RegistrationDto(
        string Stage,
        bool CanCreate,
        bool CanModify,
        bool MachineMatches,
        bool CompanyMatches,
        int SignalsMatched,
        int SignalsIssued,
        int DaysSinceMismatch,
        int DaysLeftInStage,
        string Headline,
        string Detail,
        string MachineCode,

        bool Licensed,
        string? RegisteredCompany,
        string? CustomerName,
        string? Edition,
        string? LicenceId,
        string? Gstin,
        string? Address,
        string? Phone,
        string? Email,
        string? SupportExpiresOn,
        int Seats,
        int ExtraUsers,
        int MaxCompanies);

    // The paper the renderer asks for, in millimetres. Anything outside sane bounds is ignored.
    internal sealed class PaperSpec
    {
        public double WMm { get; set; }
        public double HMm { get; set; }
        public double MarginMm { get; set; } = 10;

        public bool Sane =>
            WMm >= 5 && WMm <= 1200 && HMm >= 5 && HMm <= 2000
            && MarginMm >= 0 && MarginMm * 2 < WMm && MarginMm * 2 < HMm;

        public static PaperSpec? Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                var spec = JsonSerializer.Deserialize<PaperSpec>(json, LicenceJsonOptions);
                return spec is not null && spec.Sane ? spec : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    private sealed class PrinterRow
    {
        public string Name { get; set; } = "";
        public bool IsDefault { get; set; }
        public bool Offline { get; set; }
        public bool WritesToFile { get; set; }
    }

    private sealed record BackupFileDto(
        string Path,
        string Name,
        string When,
        int SizeKb,
        string Where);
}
