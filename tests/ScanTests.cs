/*
 * Runs the scan pipeline against a fake platform whose process list each test supplies, with a
 * temporary folder standing in for the user profile and game files. Scan wraps each run in a fresh
 * logger and a fixed three-rule pack. The tests then check what the result reports: Minecraft
 * details read from a command line, findings matched by file hash, file name and process name, and
 * the summary status. The last test checks the logger's text transform and level filter on their
 * own.
 */
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Util;
using Xunit;

namespace CalraRex.Scanner.Tests;

/// <summary>Plataforma de prueba: una lista de procesos fija.</summary>
sealed class FakePlatform(params ProcessInfo[] processes) : ISystemInfoProvider, IProcessProvider
{
    public SystemInfo Get() => new("Prueba", true);
    public IReadOnlyList<ProcessInfo> List() => processes;
    /// <summary>
    /// The same fake acts as both system-info and process provider, and the given directory becomes
    /// the profile root for KnownFolders.
    /// </summary>
    public PlatformServices Services(string profile) => new(new KnownFolders(profile), this, this);
}

public sealed class ScanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calrarex").FullName;
    /// <summary>
    /// These bytes are written under a harmless jar name, so the mod.hash finding can only come
    /// from the SHA-256 of the content, not from the name.
    /// </summary>
    private readonly byte[] _cheat = "cliente de trampas"u8.ToArray();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// mod.xray has two name indicators, weighted 0.5 and 0.4, so the tests can check that only the
    /// one that matches is reported.
    /// </summary>
    private RulePack Pack() => new("t", [
        new Rule("mod.hash", "mod", "Cliente conocido", "cliente", FindingLevel.Evidencia, Severity.Critical, "r",
            [new Indicator("sha256", Hashing.Sha256(_cheat), 1)]),
        new Rule("mod.xray", "mod", "Rayos X", "visión", FindingLevel.Fuerte, Severity.High, "r",
            [new Indicator("nombre", "XRAY", 0.5), new Indicator("nombre", "otro", 0.4)]),
        new Rule("proceso.autoclicker", "proceso", "Autoclicker", "macro", FindingLevel.Sospechoso, Severity.Medium, "r",
            [new Indicator("nombre", "autoclick", 0.6)]),
    ]);

    private ScanResult Scan(params ProcessInfo[] processes)
    {
        // The logger passes text through unchanged and is disposed as soon as the run returns.
        using var log = new FileLogger(Path.Combine(_dir, "logs"), s => s);
        return new ScanPipeline().Run(new ScanContext(new FakePlatform(processes).Services(_dir), Pack(), log));
    }

    [Fact]
    public void RunningMinecraftWithModsIsReadAndMatched()
    {
        // The java executable sits in jdk/bin, so the release file two folders up is where the
        // test expects Java version 21.0.5 to be read from.
        string java = Path.Combine(_dir, "jdk", "bin", "javaw.exe"), game = Path.Combine(_dir, "mi juego");
        Directory.CreateDirectory(Path.GetDirectoryName(java)!);
        File.WriteAllText(Path.Combine(_dir, "jdk", "release"), "IMPLEMENTOR=\"x\"\nJAVA_VERSION=\"21.0.5\"\n");
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        File.WriteAllBytes(Path.Combine(game, "mods", "nada-sospechoso.jar"), _cheat);
        File.WriteAllText(Path.Combine(game, "mods", "XRay-1.2.jar"), "x");
        // The game folder name contains a space, so the quoted --gameDir has to be parsed whole.
        // The test expects "fabric" from the Knot main class and the launcher brand from the -D
        // property.
        string cmd = $"\"{java}\" -Xmx2G -Dminecraft.launcher.brand=minecraft-launcher -cp a.jar " +
            $"net.fabricmc.loader.impl.launch.knot.KnotClient --username Steve --version 1.21.4 --gameDir \"{game}\" --accessToken abc";

        var r = Scan(new ProcessInfo(7, "javaw.exe", java, cmd));

        Assert.Equal(new MinecraftInfo(true, "1.21.4", "minecraft-launcher", "fabric", "21.0.5", "Steve", game), r.Minecraft);
        var hash = Assert.Single(r.Findings, f => f.Id == "mod.hash");
        Assert.Equal("Cliente conocido: nada-sospechoso.jar", hash.Evidence);
        Assert.Equal(Hashing.Sha256(_cheat), hash.Sha256);
        var xray = Assert.Single(r.Findings, f => f.Id == "mod.xray");
        // Only "XRAY" matches the file XRay-1.2.jar, so confidence is the 0.5 weight shown as 50,
        // and "otro" is left out of the indicators.
        Assert.Equal(50, xray.Confidence);
        Assert.Equal("XRAY", Assert.Single(xray.Indicators).Value);
        // javaw.exe does not contain "autoclick", so the process rule adds nothing and there are
        // exactly two findings.
        Assert.Equal(2, r.Findings.Count);
        Assert.Equal(1, r.Summary.ByLevel["evidencia"]);
        Assert.Equal(1, r.Summary.ByLevel["fuerte"]);
        Assert.Equal(ScanStatus.IndiciosDeModificacion, r.Summary.Status);
        Assert.Equal(DisplayStatus.IndicadoresEncontrados, r.Summary.Display);
        Assert.Empty(r.Summary.CoverageNotes);
    }

    [Fact]
    public void WithoutMinecraftProcessesAreStillMatched()
    {
        var r = Scan(new ProcessInfo(3, "AutoClicker.exe", null, null));

        Assert.False(r.Minecraft.Detected);
        // With no Minecraft process found, the summary carries one coverage note, while the run
        // above carried none.
        Assert.Single(r.Summary.CoverageNotes);
        Assert.Equal("Autoclicker: AutoClicker.exe (pid 3)", Assert.Single(r.Findings).Evidence);
        Assert.Equal(ScanStatus.IndicadorSospechoso, r.Summary.Status);
        // A scan with no processes at all finds nothing to judge, which differs from a clean
        // result.
        Assert.Equal(ScanStatus.InformacionInsuficiente, Scan().Summary.Status);
    }

    [Fact]
    public void LogHidesProfileAndTokenAndDropsDebug()
    {
        string profile = Path.Combine(_dir, "Usuario");
        var anonymizer = PathAnonymizer.ForCurrentUser(new KnownFolders(profile));
        // The transform first replaces the profile path and then redacts command-line secrets, and
        // every line written passes through both.
        using (var log = new FileLogger(_dir, s => CommandLineRedactor.RedactInline(anonymizer.AnonymizeText(s))))
        {
            // The profile is upper-cased here, so the anonymizer must match it regardless of case.
            // The test expects the token value to be removed while --version stays.
            log.Info("t", $"java {profile.ToUpperInvariant()}/x.jar --accessToken secreto --version 1.21");
            log.Write(LogLevel.Debug, "t", "detalle");
        }
        // The file is read only after the using block has disposed the logger, so everything
        // written is on disk.
        string text = File.ReadAllText(Path.Combine(_dir, "scanner.log"));
        Assert.DoesNotContain("secreto", text);
        Assert.DoesNotContain("Usuario", text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("%USERPROFILE%/x.jar", text);
        Assert.Contains("--version 1.21", text);
        Assert.DoesNotContain("detalle", text);
    }
}
