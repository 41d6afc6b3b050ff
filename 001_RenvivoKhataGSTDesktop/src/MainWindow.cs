/*
 * Runs the whole desktop app in one WPF window. The constructor opens local storage, loads the
 * counter role and builds the licence, trial, registration and backup services, which all keep
 * state in the same store. OnLoaded then loads licence and trial state, may show activation, sets
 * the entitlement gate, starts the owner server or the client slot, and creates WebView2. Pages
 * come only from embedded resources, served through a virtual https host, and a HostBridge is
 * handed to page script. Closing runs in stages: the page is asked about unsaved work, an owner
 * then sees a backup window and may email the backup, and OnClosed stops the counter and disposes
 * the store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;
using Microsoft.Web.WebView2.Core;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// The application's only window: checks the licence, starts the counter role
/// and hosts the web interface, whose pages are served from embedded resources.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Both the navigation check and the resource filter key on this host, so the page can only
    /// load from the embedded assets and never from disk or the network.
    /// </summary>
    private const string VirtualHost = "app.khatagst.local";
    private const string StartPage = "index.html";
    /// <summary>
    /// Used whenever the RENVIVO_LICENCE_API environment variable is missing or empty.
    /// </summary>
    private const string DefaultLicenceApiBaseUrl = "https://licence-api.example/";

    private readonly string _appDataDir;
    private readonly string _logsDir;
    private readonly string _booksDir;
    private readonly LicenceService _licenceService;
    private readonly TrialService _trial;
    private readonly LocalStore _store;
    /// <summary>
    /// Points at _remote on a client machine and at _store otherwise. Only the bridge reads books
    /// through it, while backups and the state anchors always use the local _store.
    /// </summary>
    private readonly IBookStore _books;
    private readonly CounterConfig _counter;
    /// <summary>
    /// _remote is set only for a client, _server only for an owner whose licence has extra users,
    /// and _heartbeat only after a client gets a slot; each can stay null.
    /// </summary>
    private RemoteBookStore _remote;
    private CounterServer _server;
    private Timer _heartbeat;
    private readonly RegistrationService _registration;
    private readonly AutoBackupService _autoBackup;
    private HostBridge _bridge;
    private CoreWebView2Environment _webEnvironment;
    /// <summary>
    /// A file counts as app source only if it contains every one of these markers.
    /// </summary>
    private static readonly string[] SourceMarkers;
    /// <summary>
    /// Request paths are looked up here by OnWebResourceRequested, and a path with no entry gets a
    /// 404.
    /// </summary>
    private static readonly Dictionary<string, byte[]> WebAssets;
    private CounterSlots _slots;
    /// <summary>
    /// Set once the unsaved-work check has passed, so the Close() that follows goes past the async
    /// Closing handler.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Set when the backup window starts, so the Close() that ShowBackupThenClose issues at the end
    /// is not stopped a second time.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Tells OnClosed that the backup has already run, so it does not run a second one.
    /// </summary>
    private bool _backupDone;
    /// <summary>
    /// When set, OnClosing skips the backup step.
    /// </summary>
    private bool _sessionEnding;
    /// <summary>
    /// Keys in SwallowedKeys are blocked with any modifiers. Keys in SwallowedCtrlKeys are blocked
    /// only while Control is held.
    /// </summary>
    private static readonly Key[] SwallowedKeys;
    private static readonly Key[] SwallowedCtrlKeys;

    /// <summary>
    /// The environment variable is read on every access, but it is only used once, when the licence
    /// HttpClient is built.
    /// </summary>
    private static string LicenceApiBaseUrl
    {
        get
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("RENVIVO_LICENCE_API");
            return string.IsNullOrEmpty(fromEnvironment) ? DefaultLicenceApiBaseUrl : fromEnvironment;
        }
    }

    internal CoreWebView2Environment WebEnvironment => _webEnvironment;

    /// <summary>
    /// A placeholder until ApplyEntitlementGate runs. OnLoaded runs the gate before the bridge is
    /// built, so MayWrite is always the evaluated value when it is checked.
    /// </summary>
    private EntitlementResult _entitlement = new EntitlementResult(default(EntitlementVerdict), DateOnly.MinValue, null, "");
    private string _counterStatus = "";

    /// <summary>
    /// Order matters here. The storage rename runs before LocalStore opens the folder, and the
    /// legacy file is adopted before any service reads the anchors kept in the store.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _appDataDir = AppPaths.ConfigDir;
        _logsDir = AppPaths.LogsDir;
        _booksDir = DataLocation.Resolve(_appDataDir);
        StorageRename.RunOnce(_booksDir, LogStorageNote);
        _store = new LocalStore(_booksDir);
        _store.AdoptLegacyFile(Path.Combine(_booksDir, "khatagst.db"));
        _counter = CounterConfig.Load(_appDataDir);
        // Only a client reads books over the network; every other role uses the local database.
        if (_counter.IsClient)
        {
            _remote = new RemoteBookStore(_counter.Owner, _counter.Token, null);
            _books = _remote;
        }
        else
        {
            _books = _store;
        }

        // Each anchor also records licence, trial or registration state in the books database,
        // under its own key, tied to the machine's short id.
        _licenceService = new LicenceService(
            _appDataDir,
            new HttpClient { BaseAddress = new Uri(LicenceApiBaseUrl) },
            null,
            new IStateAnchor[] { new StoreStateAnchor(_store, MachineCodeShortId(), "renvivo:support") });
        _trial = new TrialService(
            _appDataDir,
            null,
            new ITrialAnchor[] { new StoreTrialAnchor(_store, MachineCodeShortId()) });
        _registration = new RegistrationService(
            _appDataDir,
            null,
            new IStateAnchor[] { new StoreStateAnchor(_store, MachineCodeShortId(), "renvivo:registration") });
        // The second backup folder is read lazily, because _bridge is only created later in
        // InitialiseWebViewAsync. Until then the lambda yields "".
        _autoBackup = new AutoBackupService(_store, _appDataDir, _booksDir, Path.Combine(_logsDir, "backup.log"),
            () => _bridge?.GetSecondBackupFolder() ?? "");

        Loaded += OnLoaded;
        Closing += OnClosing;
        // Windows is logging off or shutting down: there is no time for the backup window, so
        // OnClosing skips it and OnClosed runs the backup without one.
        Application.Current.SessionEnding += (_, _) => _sessionEnding = true;
        FitToWorkArea();
    }

    /// <summary>
    /// The page's assets, the markers its source carries, and the keys that would reload,
    /// navigate, zoom or open developer tools in the hosted page.
    /// </summary>
    static MainWindow()
    {
        SourceMarkers = new[] { "chrome.webview.hostObjects.renvivo", "SendMailBackupIfDue", "KhataGST start page" };
        WebAssets = LoadWebAssets();
        SwallowedKeys = new[]
        {
            Key.F5, Key.F12, Key.BrowserBack, Key.BrowserForward, Key.BrowserRefresh, Key.BrowserStop,
            Key.BrowserSearch, Key.BrowserFavorites, Key.BrowserHome,
        };
        SwallowedCtrlKeys = new[] { Key.R, Key.F5, Key.OemPlus, Key.Add, Key.OemMinus, Key.Subtract, Key.D0, Key.NumPad0 };
    }

    /// <summary>
    /// Opens at the usual size unless the screen's work area is smaller, centred and kept on it.
    /// </summary>
    private void FitToWorkArea()
    {
        Rect area = SystemParameters.WorkArea;
        (double width, double height) = WindowFit.Fit(1280, 800, area.Width, area.Height);
        (double left, double top) = WindowFit.Clamp(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2,
            width, height, area.Left, area.Top, area.Width, area.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        (Width, Height, Left, Top) = (width, height, left, top);
    }

    /// <summary>
    /// Returns "" when the fingerprint cannot be collected, so building the services never fails
    /// because of it.
    /// </summary>
    private static string MachineCodeShortId()
    {
        try
        {
            return MachineFingerprint.ShortId(MachineFingerprint.Hashes(MachineFingerprint.Collect(), "renvivo-trial"));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// This is async void, so every failure has to be caught here. A missing WebView2 runtime gets
    /// its own dialog, and any other error ends the app.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            RemoveStrayAppSource();
            SplashStatus.Text = "Checking licence…";
            await _licenceService.LoadAsync();
            _trial.Load();
            _registration.Load();
            // Activation is offered only when there is no licence and the trial has expired.
            // Startup goes on after the dialog in every case, and the entitlement gate decides
            // what is allowed.
            if (!_licenceService.IsLicensed && _trial.IsExpired)
            {
                Hide();
                new ActivationWindow(_licenceService, _appDataDir, true).ShowDialog();
                Show();
            }
            // The gate runs before the counter starts and before the web view is built, because
            // InitialiseWebViewAsync reads _entitlement.MayWrite to decide whether to close the
            // write gate.
            ApplyEntitlementGate();
            StartCounterRole();
            SplashStatus.Text = "Starting…";
            await InitialiseWebViewAsync();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowRuntimeMissingDialog();
        }
        catch (Exception error)
        {
            MessageBox.Show("KhataGST could not start.\n\n" + error.Message + "\n\nPlease contact RENVIVO TECHNOLOGY LLP support.",
                "KhataGST", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Each of the two clean-ups has its own catch, so a failure in the cache folder does not stop
    /// the scan of the root folder for loose HTML copies.
    /// </summary>
    private static void RemoveStrayAppSource()
    {
        try
        {
            string extracted = Path.Combine(AppPaths.CacheDir, "app");
            if (Directory.Exists(extracted))
            {
                Directory.Delete(extracted, true);
                LogStrayRemoval(extracted, "extracted by an older build");
            }
        }
        catch { }

        try
        {
            foreach (string file in Directory.EnumerateFiles(AppPaths.Root, "*.htm*", SearchOption.TopDirectoryOnly))
            {
                if (LooksLikeAppSource(file))
                {
                    File.Delete(file);
                    LogStrayRemoval(file, "loose copy of the app source");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The size check comes first, so files under 204800 bytes are never read in full. All markers
    /// must be found, compared exactly by character.
    /// </summary>
    private static bool LooksLikeAppSource(string path)
    {
        try
        {
            if (new FileInfo(path).Length < 204800L) return false;
            string text = File.ReadAllText(path);
            return SourceMarkers.All(marker => text.Contains(marker, StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Logging failures are ignored. ASCII encoding turns non-ASCII characters into '?'.
    /// </summary>
    private static void LogStorageNote(string line)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "storage.log"),
                $"{DateTime.Now:u}  {line}{Environment.NewLine}", Encoding.ASCII);
        }
        catch { }
    }

    private static void LogStrayRemoval(string path, string what)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDir);
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "security.log"),
                $"{DateTime.Now:u}  removed {what}: {path}{Environment.NewLine}", Encoding.ASCII);
        }
        catch { }
    }

    /// <summary>
    /// Resource names use dots where the path has slashes. For example, "js.app.js" after the
    /// prefix has its last dot at index 6, giving "js/app" + ".js" = "js/app.js". A name without a
    /// dot, or whose only dot is at index 0, is kept as it is. A later duplicate overwrites an
    /// earlier one.
    /// </summary>
    private static Dictionary<string, byte[]> LoadWebAssets()
    {
        const string prefix = "Renvivo.KhataGST.Desktop.WebAssets.";
        Assembly assembly = Assembly.GetExecutingAssembly();
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(prefix, StringComparison.Ordinal)) continue;

            string name = resource.Substring(prefix.Length);
            int extension = name.LastIndexOf('.');
            string path = extension > 0 ? name.Substring(0, extension).Replace('.', '/') + name.Substring(extension) : name;
            using Stream stream = assembly.GetManifestResourceStream(resource);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            assets[path] = buffer.ToArray();
        }
        return assets;
    }

    /// <summary>
    /// Matching ignores case because the extension is lower-cased. Any extension not listed is
    /// served as application/octet-stream.
    /// </summary>
    private static string MimeFor(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".html":
            case ".htm":
                return "text/html; charset=utf-8";
            case ".js":
                return "text/javascript; charset=utf-8";
            case ".css":
                return "text/css; charset=utf-8";
            case ".json":
                return "application/json; charset=utf-8";
            case ".svg":
                return "image/svg+xml";
            case ".png":
                return "image/png";
            case ".jpeg":
            case ".jpg":
                return "image/jpeg";
            case ".gif":
                return "image/gif";
            case ".ico":
                return "image/x-icon";
            case ".woff2":
                return "font/woff2";
            case ".woff":
                return "font/woff";
            default:
                return "application/octet-stream";
        }
    }

    /// <summary>
    /// The query string is ignored and escapes are decoded, so "/css/My%20File.css" looks up
    /// "css/My File.css", and "/" becomes index.html. With no-store, every load comes back through
    /// this handler. Any exception falls back to a 404, and that fallback has its own try because
    /// creating the response can fail too.
    /// </summary>
    private void OnWebResourceRequested(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var uri = new Uri(e.Request.Uri);
            string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            if (path.Length == 0) path = StartPage;

            if (WebAssets.TryGetValue(path, out byte[] content))
            {
                e.Response = env.CreateWebResourceResponse(new MemoryStream(content), 200, "OK",
                    "Content-Type: " + MimeFor(path) + "\r\nCache-Control: no-store\r\n");
                return;
            }
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        catch
        {
            try
            {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            }
            catch { }
        }
    }

    /// <summary>
    /// The user data folder is AppPaths.WebViewDir. The environment is kept in _webEnvironment so
    /// other windows can share it through WebEnvironment.
    /// </summary>
    private async Task InitialiseWebViewAsync()
    {
        string arguments = "--disable-features=Translate,AutofillServerCommunication";
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDir,
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = arguments });
        _webEnvironment = env;
        await Web.EnsureCoreWebView2Async(env);

        CoreWebView2 core = Web.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        // Browser menus, dev tools, shortcuts, zoom and autofill are turned off. Host objects and
        // web messages stay on because the page talks to the app through the bridge.
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.AreHostObjectsAllowed = true;
        settings.IsWebMessageEnabled = true;

        core.ContextMenuRequested += (_, e) => e.Handled = true;
        // A new window never opens inside the app. http, https, mailto and tel links go to the
        // system handler, and anything else is dropped.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (IsExternalLink(e.Uri)) OpenInSystemBrowser(e.Uri);
        };
        // Any navigation outside the virtual host is cancelled. For example, an https link to
        // another site opens in the system browser, while an about: or file: address is simply
        // blocked.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            if (IsExternalLink(e.Uri)) OpenInSystemBrowser(e.Uri);
        };
        core.DownloadStarting += (_, e) => e.Cancel = true;

        // The write gate is closed before the object is exposed to script, so the page never sees
        // an open gate on a build that may not write.
        _bridge = new HostBridge(this, _appDataDir, _licenceService, _trial, _books, _registration);
        if (!_entitlement.MayWrite)
            _bridge.CloseWriteGate();
        core.AddHostObjectToScript("renvivo", _bridge);

        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";
        // This script runs in every document before the page's own scripts, so the desktop flag,
        // version and device id are there from the start.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.RENVIVO_DESKTOP = true; window.RENVIVO_VERSION = '" + version + "';" +
            "window.RENVIVO_DEVICE_ID = '" + DeviceIdentity.Current(_appDataDir) + "';");

        // The filter and handler are registered before Source is set, so the very first request
        // for the start page is served from WebAssets.
        core.AddWebResourceRequestedFilter("https://" + VirtualHost + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => OnWebResourceRequested(env, args);
        // The splash is hidden after any navigation, whether it succeeded or failed.
        core.NavigationCompleted += (_, e) =>
        {
            SplashPanel.Visibility = Visibility.Collapsed;
            if (!e.IsSuccess)
                MessageBox.Show("KhataGST could not load its interface. Please reinstall.", "KhataGST",
                    MessageBoxButton.OK, MessageBoxImage.Error);
        };

        Web.Source = new Uri("https://" + VirtualHost + "/" + StartPage);
    }

    /// <summary>
    /// Only these four schemes are handed to the operating system; every other scheme is cancelled
    /// without a sound.
    /// </summary>
    private static bool IsExternalLink(string uri)
    {
        return uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If the shell cannot open the link, nothing happens.
    /// </summary>
    internal static void OpenInSystemBrowser(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Starts a new copy with --restarted and then shuts down, even if that start failed.
    /// </summary>
    internal static void RestartApplication()
    {
        try
        {
            string exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo(exe) { Arguments = "--restarted", UseShellExecute = false });
        }
        catch { }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The verdict comes from the build date and the current licence. A refusal is logged and the
    /// user is offered a backup, with Yes as the default. Startup still goes on, and writing is
    /// limited later through MayWrite.
    /// </summary>
    private void ApplyEntitlementGate()
    {
        _entitlement = EntitlementGate.Evaluate(BuildInfo.BuildDate, _licenceService.Current);
        if (_entitlement.Allowed) return;

        try
        {
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "security.log"),
                $"{DateTime.Now:u}  build {_entitlement.BuildDate:yyyy-MM-dd} refused - " +
                $"support cover ended {_entitlement.SupportExpiresOn:yyyy-MM-dd}{Environment.NewLine}");
        }
        catch { }

        MessageBoxResult answer = MessageBox.Show(
            _entitlement.Message + "\n\nWould you like to save a backup of your data now, before you go any further?\n\nKhataGST will open in view-only mode either way — you can still look things up, print and export. Nothing will be changed.",
            "KhataGST — this version needs current support",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
        if (answer == MessageBoxResult.Yes)
            OfferEntitlementBackup();
    }

    /// <summary>
    /// Cancelling the dialog does nothing. A failed backup is reported, and the books database is
    /// left as it was.
    /// </summary>
    private void OfferEntitlementBackup()
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save a backup of your KhataGST data",
                FileName = $"khatagst-backup-{DateTime.Now:yyyy-MM-dd}" + ".anedsave",
                Filter = "KhataGST backup (*.anedsave)|*.anedsave|Older backup (*.db)|*.db|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (dialog.ShowDialog() != true) return;

            _store.BackupTo(dialog.FileName);
            MessageBox.Show("Backup saved to:\n" + dialog.FileName + "\n\nKeep this file safe. It restores on any machine, in any version of KhataGST.",
                "KhataGST", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show("The backup could not be saved.\n\n" + error.Message + "\n\nYour data has not been changed and is still in your KhataGST folder.",
                "KhataGST", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public string CounterStatus => _counterStatus;

    public CounterConfig CounterCfg => _counter;

    /// <summary>
    /// Gives 0 when there is no current licence.
    /// </summary>
    public int CounterExtraUsers => _licenceService.Current?.ExtraUsers ?? 0;

    public IReadOnlyList<SlotHolder> CounterHolders() => _slots?.Holders() ?? Array.Empty<SlotHolder>();

    /// <summary>
    /// An owner counts as online once its server object exists. Otherwise the remote store's state
    /// is used, and a null _remote gives false.
    /// </summary>
    public bool CounterOnline => _counter.IsOwner ? _server != null : _remote?.Online ?? false;

    /// <summary>
    /// Lists only IPv4 addresses of interfaces that are up and not loopback. Link-local 169.254.*
    /// addresses and duplicates are dropped. If listing fails, the addresses found so far are still
    /// returned.
    /// </summary>
    public static List<string> LanAddresses()
    {
        var addresses = new List<string>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string address = unicast.Address.ToString();
                    if (!address.StartsWith("169.254.", StringComparison.Ordinal) && !addresses.Contains(address))
                        addresses.Add(address);
                }
            }
        }
        catch { }
        return addresses;
    }

    /// <summary>
    /// An owner with no extra users runs no server. The token is created and saved the first time,
    /// and the server reads ExtraUsers through a delegate on every call. Status example: 1 gives
    /// "serving 1 extra user", 3 gives "serving 3 extra users". A client checks Hello before asking
    /// for a slot.
    /// </summary>
    private void StartCounterRole()
    {
        try
        {
            if (_counter.IsOwner)
            {
                int extraUsers = _licenceService.Current?.ExtraUsers ?? 0;
                if (extraUsers <= 0) return;

                if (string.IsNullOrWhiteSpace(_counter.Token))
                {
                    _counter.Token = CounterConfig.NewToken();
                    _counter.Save(_appDataDir);
                }
                _slots = new CounterSlots(null);
                _server = new CounterServer(_store, _slots, () => _licenceService.Current?.ExtraUsers ?? 0,
                    _counter.Token, _counter.Port, () => _bridge?.GetLicenceJson() ?? "");
                string problem = _server.Start();
                _counterStatus = problem.Length != 0
                    ? "Main counter · " + problem
                    : $"Main counter · serving {extraUsers} extra user{(extraUsers == 1 ? "" : "s")}";
                LogCounter(_counterStatus);
                return;
            }

            // A machine that is neither owner nor client has no counter to reach.
            if (_remote is null) return;
            (bool reachable, string helloError) = _remote.Hello();
            if (!reachable)
            {
                _counterStatus = "Not connected — " + helloError;
                LogCounter(_counterStatus);
                return;
            }

            (bool acquired, string reason, int heartbeatSeconds) = _remote.AcquireSlot(_counter.ClientId, Environment.MachineName);
            _counterStatus = acquired ? "Extra counter · connected to " + _counter.Owner : "Not connected — " + reason;
            LogCounter(_counterStatus);
            if (acquired)
            {
                // The heartbeat never runs more often than every 5 seconds. A server value of 2
                // gives 5 s, and 30 gives 30 s. Each tick calls AcquireSlot again on a thread-pool
                // timer and ignores any errors.
                TimeSpan interval = TimeSpan.FromSeconds(Math.Max(5, heartbeatSeconds));
                _heartbeat = new Timer(_ =>
                {
                    try
                    {
                        _remote.AcquireSlot(_counter.ClientId, Environment.MachineName);
                    }
                    catch { }
                }, null, interval, interval);
            }
        }
        catch (Exception error)
        {
            _counterStatus = "Not connected — " + error.Message;
            LogCounter(_counterStatus);
        }
    }

    /// <summary>
    /// The middle dot and the dash are swapped for hyphens so they survive the ASCII log. For
    /// example, "Main counter · serving 2" is written as "Main counter - serving 2".
    /// </summary>
    private void LogCounter(string line)
    {
        try
        {
            string plain = (line ?? "").Replace("·", "-").Replace("—", "-");
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "counter.log"),
                $"{DateTime.Now:u}  {plain}{Environment.NewLine}", Encoding.ASCII);
        }
        catch { }
    }

    /// <summary>
    /// The heartbeat is stopped first so it cannot take the slot back after it is released. The
    /// slot is released before _remote is disposed. Each step has its own guard so one failure does
    /// not skip the rest.
    /// </summary>
    private void StopCounterRole()
    {
        try { _heartbeat?.Dispose(); } catch { }
        try
        {
            if (_counter.IsClient) _remote?.ReleaseSlot(_counter.ClientId);
        }
        catch { }
        try { _remote?.Dispose(); } catch { }
        try { _server?.Dispose(); } catch { }
    }

    /// <summary>
    /// The app shuts down whether or not the user chose to download.
    /// </summary>
    private void ShowRuntimeMissingDialog()
    {
        MessageBoxResult answer = MessageBox.Show(
            "KhataGST needs the Microsoft Edge WebView2 Runtime, which is missing on this computer.\n\nWould you like to download it now?",
            "KhataGST — Component Required", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Yes)
            OpenInSystemBrowser("https://developer.microsoft.com/microsoft-edge/webview2/");
        Application.Current.Shutdown();
    }

    /// <summary>
    /// WPF's OnClosing override calls base.OnClosing, which raises this handler first. The handler
    /// sets e.Cancel before its first await, so the override sees the close as cancelled and
    /// returns. Before the web view exists, the window closes without this check.
    /// </summary>
    private async void OnClosing(object sender, CancelEventArgs e)
    {
        if (_bridge == null || Web.CoreWebView2 == null) return;
        if (_closeConfirmed) return;

        e.Cancel = true;
        bool unsaved = false;
        try
        {
            // The script returns JSON, so the answer counts as unsaved only when the page has the
            // function and it returns true.
            string answer = await Web.CoreWebView2.ExecuteScriptAsync("(typeof hasUnsavedWork === 'function') ? hasUnsavedWork() : false");
            unsaved = answer?.Trim() == "true";
        }
        catch { }

        // If the user says No, _closeConfirmed stays false, so the next close attempt asks again.
        if (unsaved &&
            MessageBox.Show("You have an unsaved entry open. Close KhataGST anyway?", "KhataGST",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _closeConfirmed = true;
        Close();
    }

    /// <summary>
    /// On the confirmed Close(), an owner has the close cancelled and the backup window started.
    /// That window's final Close() comes back here and passes, because _closeApproved is set.
    /// Non-owners close without this step. If Plan throws, the window closes and OnClosed runs the
    /// backup without showing progress.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeApproved || _sessionEnding || e.Cancel) return;
        if (!_counter.IsOwner) return;

        BackupPlan plan;
        try
        {
            plan = _autoBackup.Plan();
        }
        catch
        {
            return;
        }
        e.Cancel = true;
        _closeApproved = true;
        _ = ShowBackupThenClose(plan);
    }

    /// <summary>
    /// Progress is created on the UI thread, so reports from RunOnClose on the thread pool are sent
    /// back to the window. After an error, the window polls every 120 ms until the user finishes
    /// it. The finally block always marks the backup done, closes the window and closes the main
    /// window.
    /// </summary>
    private async Task ShowBackupThenClose(BackupPlan plan)
    {
        BackupProgressWindow win = null;
        DateTime shownAt = DateTime.UtcNow;
        try
        {
            win = new BackupProgressWindow(plan.Needed) { Owner = this };
            if (plan.Needed)
            {
                win.Report(0, plan.Steps,
                    plan.Items.Count > 0 ? plan.Items[0].Item1 : "",
                    plan.Items.Count > 0 ? plan.Items[0].Item2 : "",
                    null, "");
            }
            win.Show();

            var progress = new Progress<BackupProgress>(p =>
            {
                try
                {
                    win?.Report(p.Done, p.Total, p.Company, p.Year, p.Where, p.File);
                }
                catch { }
            });
            AutoBackupOutcome outcome = await Task.Run(() => _autoBackup.RunOnClose(progress));

            if (plan.Needed)
            {
                try { win.Done(plan.Steps); } catch { }
            }

            if (!string.IsNullOrWhiteSpace(outcome?.Error))
            {
                win.Failed(outcome.Error);
                while (!win.Finished)
                    await Task.Delay(120);
                return;
            }

            bool mailed = await PostBackupOnClose(win, outcome);
            // The window stays up for at least 4200 ms when a backup was needed and 2200 ms
            // otherwise, or no extra time after the mail step. For example, if a backup was needed
            // and 1500 ms have passed, it waits another 2700 ms.
            int minimumShown = plan.Needed ? 4200 : 2200;
            if (mailed) minimumShown = 0;
            int elapsed = (int)(DateTime.UtcNow - shownAt).TotalMilliseconds;
            int remaining = minimumShown - elapsed;
            if (remaining > 0)
                await Task.Delay(remaining);
        }
        catch { }
        finally
        {
            _backupDone = true;
            try
            {
                if (win != null)
                {
                    win.Finished = true;
                    win.Close();
                }
            }
            catch { }
            try { Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns true whenever the mail step was shown, including a timeout or an error, and false
    /// when it was skipped. It sends the last output file whose name starts with "khatagst-", and
    /// an empty error string means it was sent.
    /// </summary>
    private async Task<bool> PostBackupOnClose(BackupProgressWindow win, AutoBackupOutcome outcome)
    {
        try
        {
            if (_bridge == null) return false;
            if (!MailBackup.IsDue(AppPaths.ConfigDir)) return false;

            IEnumerable<string> files = outcome?.Files ?? (IEnumerable<string>)Array.Empty<string>();
            string file = files.LastOrDefault(f => Path.GetFileName(f).StartsWith("khatagst-", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;

            try { win?.Posting(MailBackup.AddressFor(AppPaths.ConfigDir)); } catch { }

            Task<string> send = Task.Run(() => MailBackup.Send(AppPaths.ConfigDir, file, false));
            // After 19000 ms the window stops waiting and reports the send as skipped. The send
            // task is not cancelled.
            if (await Task.WhenAny(send, Task.Delay(19000)) != send)
            {
                try { win?.PostingSkipped("The email is taking too long."); } catch { }
                return true;
            }

            string error = await send;
            if (error.Length > 0)
            {
                try { win?.PostingSkipped(error); } catch { }
            }
            else
            {
                try { win?.Posting("Sent to " + MailBackup.AddressFor(AppPaths.ConfigDir)); } catch { }
            }

            // Keeps the mail result on screen for 1600 ms before the window closes.
            await Task.Delay(1600);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The counter role stops first. An owner whose close-time backup never ran gets one here,
    /// synchronously and without progress. The store is disposed last, because that backup uses it.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try { StopCounterRole(); } catch { }
        if (_counter.IsOwner && !_backupDone)
        {
            try { _autoBackup.RunOnClose(); } catch { }
        }
        try { _store.Dispose(); } catch { }
        base.OnClosed(e);
    }

    /// <summary>
    /// Keys in the blocked lists are marked handled so nothing receives them. All other keys go to
    /// the base handler.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (Array.IndexOf(SwallowedKeys, e.Key) >= 0)
        {
            e.Handled = true;
            return;
        }
        if (ctrl && Array.IndexOf(SwallowedCtrlKeys, e.Key) >= 0)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
