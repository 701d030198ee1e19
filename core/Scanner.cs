/*
 * Runs the scan in four reported steps. It reads system info, lists processes and matches them
 * against process rules, then finds the running Minecraft from its command line. Finally it
 * matches each jar in that game's mods folder against mod rules. Failures to read processes or the
 * mods folder become coverage notes instead of errors, and Summarize folds findings and notes into
 * one status. Cancellation is checked between steps, not inside them. Match appends to the shared
 * findings list, and the GameDir that ReadMinecraft finds decides whether the mods step has a
 * folder to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Scanner;

public enum ScanStep { Sistema, Procesos, Minecraft, Mods }

public static class ScanSteps
{
    /// <summary>
    /// Values come in enum order, which is also the order Run reports the steps in.
    /// </summary>
    public static IReadOnlyList<ScanStep> All { get; } = Enum.GetValues<ScanStep>();

    public static string Label(ScanStep step) => step switch
    {
        ScanStep.Sistema => "Información del sistema",
        ScanStep.Procesos => "Programas en ejecución",
        ScanStep.Minecraft => "Minecraft abierto",
        _ => "Mods de Minecraft",
    };
}

public sealed record ScanContext(PlatformServices Platform, RulePack Rules, FileLogger Log);

/// <summary>El análisis completo. Solo lee: lo que no se puede mirar queda como nota de cobertura.</summary>
public sealed class ScanPipeline
{
    /// <summary>
    /// Checked in this order against the main class and launch target, so neoforge matches before
    /// forge, which it contains as a substring.
    /// </summary>
    private static readonly string[] Loaders = ["neoforge", "fabric", "quilt", "forge"];
    // Opciones de la JVM que llevan su valor en el argumento siguiente.
    private static readonly string[] ValueOptions =
        ["-cp", "-classpath", "--class-path", "-p", "--module-path", "--add-opens", "--add-exports", "--add-modules"];

    public ScanResult Run(ScanContext context, IProgress<ScanStep>? progress = null, CancellationToken cancellation = default)
    {
        var started = DateTimeOffset.Now;
        var findings = new List<Finding>();
        var notes = new List<string>();

        progress?.Report(ScanStep.Sistema);
        var system = context.Platform.SystemInfo.Get();

        cancellation.ThrowIfCancellationRequested();
        progress?.Report(ScanStep.Procesos);
        // An empty list on failure lets the Minecraft step run and simply find no game.
        IReadOnlyList<ProcessInfo> processes = [];
        try { processes = context.Platform.Processes.List(); }
        catch (Exception ex)
        {
            context.Log.Warn("analisis", "no se pudo leer la lista de procesos", ex);
            notes.Add("No se ha podido leer la lista de programas en ejecución.");
        }
        foreach (var p in processes)
            Match(context, "proceso", p.Name, p.Path, $"{p.Name} (pid {p.Id})",
                new Dictionary<string, string> { ["pid"] = p.Id.ToString() }, findings);

        cancellation.ThrowIfCancellationRequested();
        progress?.Report(ScanStep.Minecraft);
        // The game is the first process whose command line contains both --gameDir and --version;
        // with none, Minecraft counts as not detected.
        var game = processes.FirstOrDefault(p => p.CommandLine is { } c && c.Contains("--gameDir") && c.Contains("--version"));
        var minecraft = game is null ? new MinecraftInfo(false, null, null, null, null, null, null) : ReadMinecraft(game);
        if (!minecraft.Detected)
            notes.Add("Minecraft no estaba abierto: no se han podido revisar el juego ni sus mods.");

        cancellation.ThrowIfCancellationRequested();
        progress?.Report(ScanStep.Mods);
        string? mods = minecraft.GameDir is null ? null : Path.Combine(minecraft.GameDir, "mods");
        // A missing GameDir or mods folder adds no note of its own; only a failed read does.
        if (mods is not null && Directory.Exists(mods))
        {
            try
            {
                // Only top-level *.jar files are checked, and the jar's file name serves both as
                // the name matched and as the observed text.
                foreach (var jar in Directory.GetFiles(mods, "*.jar"))
                    Match(context, "mod", Path.GetFileName(jar), jar, Path.GetFileName(jar),
                        new Dictionary<string, string> { ["tamaño"] = new FileInfo(jar).Length + " bytes" }, findings);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                context.Log.Warn("analisis", "no se pudo leer la carpeta de mods", ex);
                notes.Add("No se ha podido leer la carpeta de mods.");
            }
        }

        return new ScanResult(started, DateTimeOffset.Now, system, minecraft, findings, Summarize(findings, notes));
    }

    private static void Match(ScanContext context, string target, string name, string? path, string observed,
        IReadOnlyDictionary<string, string> details, List<Finding> findings)
    {
        // El hash solo se calcula si alguna regla lo pide.
        var sha = new Lazy<string?>(() => path is null ? null : Hashing.Sha256File(path));
        // Each rule for this target yields at most one finding, carrying all of its indicators
        // that hit.
        foreach (var rule in context.Rules.Rules.Where(r => r.Target == target))
        {
            // Unknown indicator types never hit, and a sha256 indicator on an unreadable file
            // compares against null and misses.
            var hits = rule.Indicators.Where(i => i.Type switch
            {
                "nombre" => name.Contains(i.Value, StringComparison.OrdinalIgnoreCase),
                "sha256" => string.Equals(sha.Value, i.Value, StringComparison.OrdinalIgnoreCase),
                _ => false,
            }).ToList();
            if (hits.Count == 0) continue;
            // Example: hits weighted 0.4 and 0.3 give confidence 70; hits weighted 0.8 and 0.5
            // give 130, capped to 100. Sha256 is filled in only if some rule forced the hash to be
            // computed.
            findings.Add(new Finding
            {
                Id = rule.Id, Title = rule.Title, Category = rule.Category, Level = rule.Level,
                Severity = rule.Severity, Reason = rule.Reason, Evidence = $"{rule.Title}: {observed}",
                Path = path, Sha256 = sha.IsValueCreated ? sha.Value : null,
                Confidence = (int)Math.Min(100, Math.Round(100 * hits.Sum(i => i.Weight))),
                Indicators = hits, Details = details,
            });
        }
    }

    /// <summary>
    /// The regex keeps quoted runs together with adjacent text and then strips the quotes, so
    /// "C:\Program Files\java.exe" -Xmx2G splits into C:\Program Files\java.exe and -Xmx2G.
    /// </summary>
    private static MinecraftInfo ReadMinecraft(ProcessInfo process)
    {
        // Las comillas agrupan un argumento con espacios.
        var args = Regex.Matches(process.CommandLine!, @"(?:""[^""]*""|[^\s""])+")
            .Select(m => m.Value.Replace("\"", "")).ToList();
        string? Arg(string name)
        {
            // Returns the token after the first exact occurrence of name, or null when the name is
            // absent or is the last token.
            int i = args.IndexOf(name);
            return i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
        }

        string? mainClass = null;
        // Starts at 1 to skip the executable. Options in ValueOptions also skip their value, so in
        // java -cp a.jar net.Main the class path is passed over and net.Main becomes the main
        // class. Other dash options are treated as carrying their value inline.
        for (int i = 1; i < args.Count && mainClass is null; i++)
        {
            if (ValueOptions.Contains(args[i])) i++;
            else if (!args[i].StartsWith('-')) mainClass = args[i];
        }
        // Either the main class or the --launchTarget value can name the loader; a null on either
        // side concatenates as empty text.
        string loaderKey = mainClass + " " + Arg("--launchTarget");
        const string brand = "-Dminecraft.launcher.brand=";

        // The launcher is the text after -Dminecraft.launcher.brand=, e.g.
        // -Dminecraft.launcher.brand=abc gives abc. The Java version comes from the process path,
        // or from the first argument when the path is unknown.
        return new MinecraftInfo(true, Arg("--version"),
            args.FirstOrDefault(a => a.StartsWith(brand))?[brand.Length..],
            Loaders.FirstOrDefault(l => loaderKey.Contains(l, StringComparison.OrdinalIgnoreCase)),
            ReadJavaVersion(process.Path ?? args.FirstOrDefault()), Arg("--username"), Arg("--gameDir"));
    }

    /// <summary>JAVA_VERSION del fichero `release` de la carpeta de Java, encima de `bin`.</summary>
    private static string? ReadJavaVersion(string? exe)
    {
        try
        {
            // Two levels up from the executable: jdk\bin\javaw.exe gives jdk. A null exe gives a
            // null home.
            string? home = Path.GetDirectoryName(Path.GetDirectoryName(exe));
            if (string.IsNullOrEmpty(home)) return null;
            string? line = File.ReadLines(Path.Combine(home, "release")).FirstOrDefault(l => l.StartsWith("JAVA_VERSION="));
            // A line JAVA_VERSION="17.0.8" becomes 17.0.8.
            return line?["JAVA_VERSION=".Length..].Trim().Trim('"');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static ScanSummary Summarize(List<Finding> findings, List<string> notes)
    {
        bool Any(FindingLevel level) => findings.Any(f => f.Level == level);
        // Precedence: any Evidencia or Fuerte finding beats Sospechoso, which beats coverage
        // notes. Limpio needs no findings at those three levels and no notes.
        var status = Any(FindingLevel.Evidencia) || Any(FindingLevel.Fuerte) ? ScanStatus.IndiciosDeModificacion
            : Any(FindingLevel.Sospechoso) ? ScanStatus.IndicadorSospechoso
            : notes.Count > 0 ? ScanStatus.InformacionInsuficiente
            : ScanStatus.Limpio;
        // Both intermediate statuses map to Revisar.
        var display = status switch
        {
            ScanStatus.Limpio => DisplayStatus.Limpio,
            ScanStatus.IndiciosDeModificacion => DisplayStatus.IndicadoresEncontrados,
            _ => DisplayStatus.Revisar,
        };
        string label = status switch
        {
            ScanStatus.Limpio => "Limpio",
            ScanStatus.InformacionInsuficiente => "Información insuficiente",
            ScanStatus.IndicadorSospechoso => "Indicador sospechoso",
            _ => "Indicios de modificación",
        };
        // Every level gets a key even with zero findings, named in snake_case, e.g. Evidencia
        // becomes evidencia.
        var byLevel = Enum.GetValues<FindingLevel>().ToDictionary(
            l => JsonNamingPolicy.SnakeCaseLower.ConvertName(l.ToString()), l => findings.Count(f => f.Level == l));
        return new ScanSummary(status, display, label, byLevel, notes);
    }
}
