using System;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Update;
using CalraRex.Scanner.Core.Util;
using CalraRex.Scanner.Windows;
using IOPath = System.IO.Path;

namespace CalraRex.Scanner.App;

/// <summary>
/// Las piezas compartidas por la interfaz y por el analizador de línea de órdenes:
/// rutas, registro, plataforma, reglas y el cliente de red.
/// </summary>
public sealed class AppHost : IDisposable
{
    /// <summary>La dirección del servicio público; si no, la que marque la variable de entorno.</summary>
    public const string DefaultApi = "https://calrarex.example/escaner/";

    /// <summary>Última instancia creada.</summary>
    public static AppHost? Current { get; private set; }

    public string DataDir { get; }
    public string LogDir { get; }
    public FileLogger Log { get; }
    public ToolInfo Tool { get; }
    public PlatformServices Platform { get; }
    public RuleStore RuleStore { get; }
    /// <summary>
    /// Settable so that newer rules can replace the loaded ones after startup.
    /// </summary>
    public LoadedRules Rules { get; set; }
    public ApiClient Api { get; }
    public string ReportsDir { get; } =
        IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalraRex Scanner");

    /// <summary>La Package Family Name si va en paquete, o `null` si es la versión portable.</summary>
    public string? PackageFamilyName { get; }

    private AppHost()
    {
        PackageFamilyName = PackageInfo.CurrentFamilyName();
        DataDir = StorePackage.DataDir(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PackageFamilyName);
        LogDir = IOPath.Combine(DataDir, "logs");

        Platform = WindowsPlatform.Create();

        // Platform must already exist, because the anonymizer reads its folders.
        var anonymizer = PathAnonymizer.ForCurrentUser(Platform.Folders);
        // Each logged line is anonymised for user paths first and then passed through inline
        // command-line redaction, so both masks apply before anything is written.
        Log = new FileLogger(LogDir, s => CommandLineRedactor.RedactInline(anonymizer.AnonymizeText(s)),
            minLevel: LogLevel.Info);

        string version = UpdateChecker.CurrentVersion();
        string? exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        // If the executable path is unknown or hashing yields null, the hash becomes 64 '0'
        // characters, so ToolInfo always receives a 64-character value.
        Tool = new ToolInfo(version, (exe is null ? null : Hashing.Sha256File(exe)) ?? new string('0', 64));

        Log.Info("app", $"CalraRex Security Scanner {version} ({Platform.SystemInfo.Get().OsDescription})" +
                        (PackageFamilyName is null ? "" : ", de Microsoft Store"));

        // The verifier and the logger are both passed in, so Log must exist before the rules load.
        RuleStore = new RuleStore(IOPath.Combine(DataDir, "rules"),
            RuleStore.TryCreateVerifier(Log), Log);
        Rules = RuleStore.LoadBest();
        Log.Info("app", $"reglas {Rules.Pack.Version} ({Rules.Source})");

        string? api = Environment.GetEnvironmentVariable("SCSCANNER_API");
        // An empty or whitespace-only variable counts as unset. A malformed value makes Uri throw,
        // which fails startup and reaches the dialog in App.OnStartup.
        Api = new ApiClient(new Uri(string.IsNullOrWhiteSpace(api) ? DefaultApi : api), version);
    }

    /// <summary>Crea la instancia y la deja como la actual.</summary>
    public static AppHost Start() { var host = new AppHost(); Current = host; return host; }

    public void Dispose()
    {
        Api.Dispose();
        Log.Dispose();
    }
}
