using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Update;
using System.Diagnostics;
using System.IO;

namespace CalraRex.Scanner.App;

/// <summary>
/// The window is a single frame that swaps screens. Scanning only reads, so navigating away cannot
/// leave anything half-done on disk — that is what makes Back safe everywhere.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private object _current;
    private string? _updateVersion, _updateUrl;
    private readonly string? _storeUri;
    private string _rulesVersion;

    public MainViewModel(AppHost host)
    {
        Host = host;
        _rulesVersion = host.Rules.Pack.Version;
        _current = new StartViewModel(this);
        _storeUri = StorePackage.StoreUri(host.PackageFamilyName);
        OpenUpdateCommand = new RelayCommand(() =>
        {
            if (_storeUri is null) OpenUrl(_updateUrl);
            else OpenStore(_storeUri);
        }, () => _updateUrl is not null);
        OpenLogsCommand = new RelayCommand(() => OpenFolder(host.LogDir));
        OpenReportsCommand = new RelayCommand(() => OpenFolder(host.ReportsDir));
    }

    public AppHost Host { get; }
    /// <summary>The review session the console created. Null = anonymous scan from the launcher.</summary>
    public ReviewSession? Session { get; set; }
    /// <summary>The player launched from a profile, waiting to be linked to his open review.</summary>
    public string? PlayerName { get; set; }
    /// <summary>True while we do not yet know whether PlayerName has an open review to link to.</summary>
    public bool PlayerLookupPending { get; set; }

    /// <summary>Every screen is a MainViewModel subclass-free object and the shell renders by type.</summary>
    public object Current
    {
        get => _current;
        private set
        {
            // The outgoing screen is disposed here before it is replaced. GoDetails and
            // BackToResults write the field directly to skip this, which keeps the results screen
            // alive and reusable.
            if (_current is IDisposable d) d.Dispose();
            Set(ref _current, value);
        }
    }

    public string ToolVersion => Host.Tool.Version;

    public string RulesVersion
    {
        get => _rulesVersion;
        private set => Set(ref _rulesVersion, value);
    }

    public string? UpdateVersion
    {
        get => _updateVersion;
        private set { Set(ref _updateVersion, value); OnPropertyChanged(nameof(HasUpdate)); }
    }

    public bool HasUpdate => _updateVersion is not null;

    public string UpdateHint => _storeUri is null ? "" : ". Microsoft Store la instala sola.";
    public string UpdateButtonText => _storeUri is null ? "Descargar" : "Abrir Microsoft Store";

    public ICommand OpenUpdateCommand { get; }
    public ICommand OpenLogsCommand { get; }
    public ICommand OpenReportsCommand { get; }

    public void GoStart(string? message = null) => Current = new StartViewModel(this) { Error = message };
    public void GoScan() => Current = new ScanViewModel(this);
    public void GoResults(ScanResult result) => Current = new ResultsViewModel(this, result);

    private ResultsViewModel? _resultsBeforeDetails;

    public void GoDetails(ResultsViewModel from, FindingItem item)
    {
        _resultsBeforeDetails = from;
        // This writes the field and not the property, so the results screen is not disposed and
        // Back can show it again with its send state intact.
        _current = new DetailsViewModel(this, item);
        OnPropertyChanged(nameof(Current));
    }

    public void BackToResults()
    {
        // If nothing was saved, as after a second Back, it falls back to the start screen rather
        // than showing a null screen.
        if (_resultsBeforeDetails is null) { GoStart(); return; }
        _current = _resultsBeforeDetails;
        // Cleared after one use so a stale results screen is never brought back later.
        _resultsBeforeDetails = null;
        OnPropertyChanged(nameof(Current));
    }

    /// <summary>Never blocks start: no connection just leaves the bundled rules in use.</summary>
    public async Task CheckUpdatesAsync()
    {
        // One 15-second budget is shared by both checks, so a slow rule update leaves less time
        // for the version check.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            // A null result means the current rules stay in use; only a non-null pack replaces
            // Host.Rules and the shown version.
            var fresh = await Host.RuleStore.TryUpdateAsync(Host.Api, Host.Rules, cts.Token);
            if (fresh is not null)
            {
                Host.Rules = fresh;
                RulesVersion = fresh.Pack.Version;
            }
        }
        catch (ApiException ex) { Host.Log.Info("actualizacion", "sin reglas nuevas: " + ex.Message); }
        catch (Exception ex) { Host.Log.Warn("actualizacion", "no se pudieron comprobar las reglas", ex); }

        // This is a separate try block, so a failed rule check does not skip the app version
        // check.
        try
        {
            var app = await UpdateChecker.CheckAsync(Host.Api, cts.Token);
            if (app is not null)
            {
                // The URL is set before UpdateVersion because HasUpdate, which the button shows,
                // follows the version. The command's CanExecute reads _updateUrl.
                _updateUrl = app.Url;
                UpdateVersion = app.Version;
                Host.Log.Info("actualizacion", "versión nueva disponible: " + app.Version);
            }
        }
        catch (ApiException ex) { Host.Log.Info("actualizacion", "sin comprobar versión: " + ex.Message); }
        catch (Exception ex) { Host.Log.Warn("actualizacion", "no se pudo comprobar la versión", ex); }
    }

    internal void OpenUrl(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return; // only ever https, never an arbitrary scheme from the network
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Host.Log.Warn("ui", "no se pudo abrir el navegador", ex); }
    }

    /// <summary>Only the Store product URI ever resolves this way; nothing else gets a protocol launch.</summary>
    private void OpenStore(string? uri)
    {
        // Only this exact URI is launched. Any other value, including null, returns without doing
        // anything.
        if (uri != "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID") return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { Host.Log.Warn("ui", "no se pudo abrir Microsoft Store", ex); }
    }

    internal void OpenFolder(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // explorer.exe, never the shell verb: a path cannot be interpreted as a command here.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = false });
        }
        catch (Exception ex) { Host.Log.Warn("ui", "no se pudo abrir la carpeta", ex); }
    }
}
