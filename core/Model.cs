/*
 * Defines the data the scanner exchanges: rules with weighted indicators loaded from a rule pack,
 * the findings produced when a process or mod matches a rule, and the summary and result returned
 * by a scan. These records are serialized into the report with snake_case names, and enums are
 * written as snake_case strings. Renaming a property or enum member therefore changes the report
 * format.
 */
using System;
using System.Collections.Generic;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Core.Model;

/// <summary>
/// Summarize treats Evidencia and Fuerte as signs of modification and Sospechoso as suspicious;
/// Informativo findings alone never change the status.
/// </summary>
public enum FindingLevel { Evidencia, Fuerte, Sospechoso, Informativo }

public enum Severity { Critical, High, Medium, Low, Info }

public enum ScanStatus { Limpio, InformacionInsuficiente, IndicadorSospechoso, IndiciosDeModificacion }

public enum DisplayStatus { Limpio, Revisar, IndicadoresEncontrados }

/// <summary>Type `sha256`: el hash del fichero es Value. Type `nombre`: el nombre contiene Value.</summary>
public sealed record Indicator(string Type, string Value, double Weight);

/// <summary>Target `proceso` o `mod`.</summary>
public sealed record Rule(string Id, string Target, string Title, string Category, FindingLevel Level,
    Severity Severity, string Reason, IReadOnlyList<Indicator> Indicators);

/// <summary>
/// Version must parse as System.Version, because RuleStore compares packs with Version.Parse.
/// </summary>
public sealed record RulePack(string Version, IReadOnlyList<Rule> Rules);

public sealed record Finding
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Category { get; init; } = "";
    public FindingLevel Level { get; init; }
    public Severity Severity { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>«Título: lo observado».</summary>
    public string Evidence { get; init; } = "";
    public string? Path { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>
    /// Set by ScanPipeline.Match as 100 times the summed weight of the matched indicators, rounded
    /// and capped at 100.
    /// </summary>
    public int Confidence { get; init; }
    public IReadOnlyList<Indicator> Indicators { get; init; } = [];
    public IReadOnlyDictionary<string, string> Details { get; init; } = new Dictionary<string, string>();
}

public sealed record MinecraftInfo(bool Detected, string? Version, string? Launcher, string? Loader,
    string? JavaVersion, string? Player, string? GameDir);

public sealed record ScanSummary(ScanStatus Status, DisplayStatus Display, string StatusLabel,
    IReadOnlyDictionary<string, int> ByLevel, IReadOnlyList<string> CoverageNotes);

public sealed record ScanResult(DateTimeOffset StartedAt, DateTimeOffset FinishedAt, SystemInfo SystemInfo,
    MinecraftInfo Minecraft, IReadOnlyList<Finding> Findings, ScanSummary Summary);
