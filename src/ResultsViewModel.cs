/*
 * Builds the results screen from a finished scan and tries to deliver its report to the Staff.
 * Construction wraps each finding for display, builds the report once, and immediately starts an
 * automatic send in the background. Sending first obtains a review session, from a typed code or
 * from the launching player's name; without one it stops so the person can type a code. SendKey is
 * the state that the panel, NeedsCode, CanRetry and SendCommand's predicate all read: sending,
 * needs_code, sent, failed or rejected. Save writes the same report to a file the user picks, and
 * FindingItem turns a finding's enums and strings into card text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Reporting;

namespace CalraRex.Scanner.App;

/// <summary>
/// The moment the point of the whole system appears: "this is what this launcher did to this PC".
/// </summary>
public sealed class ResultsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly ScanReport _report;
    /// <summary>
    /// Prevents overlapping sends. It is true for the whole of SendAsync, and SendCommand's
    /// predicate reads it, so the button stays disabled while a send runs.
    /// </summary>
    private bool _sending;

    public ResultsViewModel(MainViewModel main, ScanResult result)
    {
        _main = main;
        Result = result;
        // Each finding is wrapped in a FindingItem so the cards bind to display strings instead of
        // raw enums.
        Findings = new ObservableCollection<FindingItem>(result.Findings.Select(f => new FindingItem(f)));
        // The view may pass no item, so null is ignored. This instance is handed over so Back
        // restores this same screen, with its send state, instead of building a new one.
        OpenCommand = new RelayCommand<FindingItem>(f => { if (f is not null) _main.GoDetails(this, f); });
        SaveCommand = new RelayCommand(Save);
        // A manual send is offered only after a retryable failure or when a code is needed. It
        // stays disabled while sending, after sent and after rejected. The predicate depends on
        // SendKey, which is why that setter forces a requery.
        SendCommand = new AsyncCommand(() => SendAsync(manual: true), () => !_sending
            && (SendKey == "failed" || SendKey == "needs_code"));
        NewScanCommand = new RelayCommand(() => _main.GoStart());

        var host = _main.Host;
        // The report is built here with the session current at construction. The upload later
        // receives whatever session SendAsync ends up with, and ReportInfo is refreshed after it.
        _report = ReportBuilder.Build(Result, host.Tool, host.Rules.Pack, host.Rules.Sha256, host.Rules.Source, _main.Session);
        host.Log.Info("informe", $"informe generado {_report.ScanId} ({_report.Integrity.ReportSha256})");
        UpdateReportInfo();

        // Fire and forget at start: the result is already on screen and the button below stays as fallback.
        _ = SendAsync(manual: false);
    }

    public ScanResult Result { get; }
    public ObservableCollection<FindingItem> Findings { get; }

    public bool HasFindings => Findings.Count > 0;
    /// <summary>
    /// Example: DisplayStatus.Revisar becomes "Revisar" through ToString and then "revisar" in
    /// snake case.
    /// </summary>
    public string DisplayKey => JsonNamingPolicy.SnakeCaseLower.ConvertName(Result.Summary.Display.ToString());

    /// <summary>
    /// The discard arm covers every display value other than the first two.
    /// </summary>
    public string DisplayTitle => Result.Summary.Display switch
    {
        DisplayStatus.Limpio => "Limpio",
        DisplayStatus.Revisar => "Revisar",
        _ => "Indicadores encontrados",
    };

    public string StatusLabel => Result.Summary.StatusLabel;

    /// <summary>
    /// Keyed on Status rather than Display, so the wording follows the detailed status. Any status
    /// not listed falls to the last text.
    /// </summary>
    public string Explanation => Result.Summary.Status switch
    {
        ScanStatus.Limpio => "Se ha revisado Minecraft entero y no hay ningún indicio de trampas.",
        ScanStatus.InformacionInsuficiente =>
            "No se ha podido revisar todo. Mira abajo qué ha faltado; normalmente basta con abrir Minecraft y repetir el análisis.",
        ScanStatus.IndicadorSospechoso =>
            "Hay cosas que el Staff debe mirar. No es una sanción: muchas tienen explicación.",
        _ => "Se han encontrado indicios de modificación. Esto NO es una sanción: el Staff revisará el informe completo.",
    };

    public IReadOnlyList<string> CoverageNotes => Result.Summary.CoverageNotes;
    public bool HasCoverageNotes => Result.Summary.CoverageNotes.Count > 0;

    public string CountsText
    {
        get
        {
            var c = Result.Summary.ByLevel;
            // Levels absent from ByLevel count as zero. Example: a map holding only fuerte=2 gives
            // "0 evidencia · 2 fuertes · 0 sospechosos · 0 informativos". Keys other than these
            // four are not shown.
            int N(string k) => c.TryGetValue(k, out var n) ? n : 0;
            return $"{N("evidencia")} evidencia · {N("fuerte")} fuertes · {N("sospechoso")} sospechosos · {N("informativo")} informativos";
        }
    }

    public string MinecraftText
    {
        get
        {
            var m = Result.Minecraft;
            if (!m.Detected) return "Minecraft no estaba abierto";
            // Null or empty parts are dropped before joining, so an unknown launcher or loader
            // leaves no doubled separator. Example: version 1.20.1, no launcher or loader, Java 17
            // gives "Minecraft 1.20.1 · Java 17". A missing version shows as "?".
            var parts = new[] { "Minecraft " + (m.Version ?? "?"), m.Launcher, m.Loader, m.JavaVersion is null ? null : "Java " + m.JavaVersion };
            return string.Join(" · ", parts.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    /// <summary>
    /// The culture is fixed to Spanish so the decimal separator is a comma: 12.34 seconds shows as
    /// "Duración: 12,3 s".
    /// </summary>
    public string DurationText => "Duración: " + (Result.FinishedAt - Result.StartedAt).TotalSeconds.ToString("0.0", CultureInfo.GetCultureInfo("es-ES")) + " s";

    private string? _reportInfo;
    public string? ReportInfo
    {
        get => _reportInfo;
        private set => Set(ref _reportInfo, value);
    }

    private string? _sendStatus;
    public string? SendStatus
    {
        get => _sendStatus;
        private set => Set(ref _sendStatus, value);
    }

    private string? _sendDetail;
    public string? SendDetail
    {
        get => _sendDetail;
        // HasSendDetail is computed from the field, so it has to be raised here by hand.
        private set { Set(ref _sendDetail, value); OnPropertyChanged(nameof(HasSendDetail)); }
    }

    public bool HasSendDetail => !string.IsNullOrEmpty(_sendDetail);

    private string _sendCode = "";
    /// <summary>
    /// Starts as "sending" to match the automatic send the constructor launches.
    /// </summary>
    private string _sendKey = "sending";

    /// <summary>What the send is doing right now; the shell colours the panel from it. Setting it revalidates
    /// the commands.</summary>
    public string SendKey
    {
        get => _sendKey;
        private set
        {
            Set(ref _sendKey, value);
            // NeedsCode and CanRetry are derived from _sendKey and have no setters of their own,
            // so their change notifications come from here.
            OnPropertyChanged(nameof(NeedsCode));
            OnPropertyChanged(nameof(CanRetry));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Code typed by the person, only asked for when there is no session yet.</summary>
    public string SendCode
    {
        get => _sendCode;
        set => Set(ref _sendCode, value);
    }

    public bool NeedsCode => _sendKey == "needs_code";
    public bool CanRetry => _sendKey == "failed";

    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand NewScanCommand { get; }

    private void UpdateReportInfo()
    {
        // Re-reads the report's id and hash. It is called again after an upload so the text
        // reflects the report at that point.
        ReportInfo = "Análisis " + _report.ScanId + "\nHuella SHA-256: " + _report.Integrity.ReportSha256;
    }

    /// <summary>
    /// The reports folder is created first so the dialog can open inside it. A cancelled dialog
    /// returns without changing SendDetail. Success and failure both land in SendDetail, which a
    /// later send overwrites.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_main.Host.ReportsDir);
            var dialog = new SaveFileDialog
            {
                Title = "Guardar copia del informe",
                InitialDirectory = _main.Host.ReportsDir,
                FileName = ReportStore.DefaultFileName(_report),
                Filter = "Informe (*.json)|*.json",
                DefaultExt = ".json",
                AddExtension = true,
            };
            // ShowDialog returns a nullable bool; both false and null count as cancel.
            if (dialog.ShowDialog() != true) return;
            ReportStore.Save(_report, dialog.FileName);
            SendDetail = "Copia guardada en " + dialog.FileName;
            _main.Host.Log.Info("informe", "copia local guardada");
        }
        catch (Exception ex)
        {
            _main.Host.Log.Error("informe", "no se pudo guardar la copia", ex);
            SendDetail = "No se pudo guardar: " + ex.Message;
        }
    }

    /// <summary>
    /// The order of steps matters. A session must exist before any upload. Without one the method
    /// ends at needs_code and returns, and the finally block still clears _sending. Upload, session
    /// opening and retries all share a single three-minute token.
    /// </summary>
    private async Task SendAsync(bool manual)
    {
        // If a send is already running, another call does nothing, whether it is automatic or
        // manual.
        if (_sending) return;
        var host = _main.Host;
        _sending = true;
        SendKey = "sending";
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));

            if (_main.Session is null)
            {
                // A typed code is used only on a manual send; the automatic send from the
                // constructor never reads SendCode.
                if (manual && !string.IsNullOrWhiteSpace(SendCode))
                {
                    SendStatus = "Conectando con CalraRex…"; SendDetail = null;
                    _main.Session = await host.Api.OpenSessionAsync(SendCode, host.Tool, cts.Token);
                }
                // From a profile: link it to the player's open review without asking for a code.
                else if (_main.PlayerLookupPending && _main.PlayerName is not null)
                {
                    SendStatus = "Conectando con CalraRex…"; SendDetail = null;
                    _main.Session = await host.Api.OpenSessionForPlayerAsync(_main.PlayerName, host.Tool, cts.Token);
                    // The flag is cleared only when the call returns. A lookup that throws is
                    // therefore tried again on the next send, while one that finds no review is
                    // not.
                    _main.PlayerLookupPending = false;
                }

                if (_main.Session is null)
                {
                    // Reached when there is neither a code nor a pending lookup, or when the
                    // lookup returned no session. The detail text names the player in the second
                    // case.
                    SendKey = "needs_code";
                    SendStatus = manual ? "Escribe el código que te ha dado el Staff." : "Este análisis no se ha enviado";
                    SendDetail = _main.PlayerName is null
                        ? "Si el Staff te ha pedido una revisión, escribe aquí el código que te ha dado."
                        : "No hay ninguna revisión pendiente para " + _main.PlayerName + ". Si el Staff te ha dado un código, escríbelo aquí.";
                    return;
                }
            }

            SendStatus = "Enviando el informe al Staff…"; SendDetail = null;
            // Each retry reports its attempt number through the dispatcher, so SendDetail is set
            // on the UI thread whichever thread raises it. For example, n = 2 shows "Reintentando
            // (2.º intento)".
            var uploaded = await ReportUploader.UploadAsync(host.Api, _report, _main.Session, cts.Token,
                onAttempt: n => Application.Current?.Dispatcher.Invoke(() =>
                    SendDetail = $"No hay conexión con CalraRex. Reintentando ({n}.º intento)…"));
            UpdateReportInfo();

            SendKey = "sent";
            SendStatus = "Informe enviado al Staff";
            SendDetail = "Referencia " + uploaded.ReportId + ". Ya puedes cerrar el programa.";
            host.Log.Info("informe", "enviado: " + uploaded.ReportId);
        }
        catch (ApiException ex)
        {
            // A refused code maps to needs_code only while there is still no session, so the
            // person can type another code. Otherwise IsRetryable picks between failed, which
            // allows a retry, and rejected, which does not. Example: codigo_usado with no session
            // gives needs_code and "El código no sirve".
            var refused = ex.ErrorCode is "codigo_no_valido" or "codigo_usado" or "codigo_caducado";
            SendKey = refused && _main.Session is null ? "needs_code"
                : ReportUploader.IsRetryable(ex) ? "failed" : "rejected";
            SendStatus = refused ? "El código no sirve" : "No se ha podido enviar";
            // Retryable errors get the retry-or-save hint appended; other errors show the server
            // message alone.
            SendDetail = ReportUploader.IsRetryable(ex)
                ? ex.Message + " Pulsa «Reintentar envío» o guarda una copia y pásasela al Staff."
                : ex.Message;
            host.Log.Warn("informe", "no se pudo enviar: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Any exception that is not an ApiException is treated as retryable and logged in
            // full.
            SendKey = "failed";
            SendStatus = "No se ha podido enviar";
            SendDetail = "Pulsa «Reintentar envío» o guarda una copia y pásasela al Staff.";
            host.Log.Error("informe", "error al enviar", ex);
        }
        finally
        {
            // Reset on every exit path. The requery is needed because _sending is part of
            // SendCommand's predicate but raises no property change.
            _sending = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

/// <summary>
/// A read-only display wrapper over one finding. LevelKey is fixed at construction, and every other
/// value is read from the finding on each access.
/// </summary>
public sealed class FindingItem
{
    public FindingItem(Finding f)
    {
        Finding = f;
        // Example: FindingLevel.Fuerte becomes "fuerte".
        LevelKey = JsonNamingPolicy.SnakeCaseLower.ConvertName(f.Level.ToString());
    }

    public Finding Finding { get; }
    /// <summary>The level in snake case ("fuerte").</summary>
    public string LevelKey { get; }

    /// <summary>
    /// Any level not listed falls to INFORMATIVO.
    /// </summary>
    public string LevelLabel => Finding.Level switch
    {
        FindingLevel.Evidencia => "EVIDENCIA",
        FindingLevel.Fuerte => "INDICIO FUERTE",
        FindingLevel.Sospechoso => "SOSPECHOSO",
        _ => "INFORMATIVO",
    };

    /// <summary>
    /// Any severity not listed falls to "informativa".
    /// </summary>
    public string SeverityLabel => Finding.Severity switch
    {
        Severity.Critical => "crítica",
        Severity.High => "alta",
        Severity.Medium => "media",
        Severity.Low => "baja",
        _ => "informativa",
    };

    /// <summary>Title for the card.</summary>
    public string Title => Finding.Title;

    /// <summary>The raw observation, when there is one to show.</summary>
    public string Evidence => Finding.Evidence;

    /// <summary>What was observed, on its own line. The evidence arrives as «Título: observación» and
    /// repeating the title in front of it means reading it twice.</summary>
    public string Subject => Finding.Evidence.StartsWith(Finding.Title + ": ", StringComparison.Ordinal)
        ? Finding.Evidence.Substring(Finding.Title.Length + 2)
        : Finding.Evidence;

    public string Reason => Finding.Reason;
    public string Category => Finding.Category;
    /// <summary>
    /// Invariant culture formats the number the same on every machine, unlike DurationText, which
    /// is forced to Spanish. For example, 85 gives "85 %".
    /// </summary>
    public string ConfidenceText => Finding.Confidence.ToString(CultureInfo.InvariantCulture) + " %";

    public string Id => Finding.Id;
    public string? Path => Finding.Path;
    public string? Sha256 => Finding.Sha256;
    /// <summary>
    /// Empty strings count as absent, the same as null, so the view hides the row in both cases.
    /// </summary>
    public bool HasPath => !string.IsNullOrEmpty(Finding.Path);
    public bool HasSha256 => !string.IsNullOrEmpty(Finding.Sha256);

    /// <summary>
    /// Re-projected on every read. Example: an indicator with type hash, value abc and weight 0.5
    /// renders as "hash = abc   (peso 0.5)", with the weight formatted in invariant culture.
    /// </summary>
    public IEnumerable<string> Indicators => Finding.Indicators.Select(i => $"{i.Type} = {i.Value}   (peso {i.Weight.ToString(CultureInfo.InvariantCulture)})");
    public IEnumerable<KeyValuePair<string, string>> Details => Finding.Details;
}
