/*
 * Turns a scan result into a report with a fresh id, tool and rules details and an integrity hash.
 * It then saves the report as JSON to disk or uploads it to a review session with retries. Build
 * must run first, since the hash covers the report serialized with the shared JSON options before
 * Integrity is set.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Reporting;

public sealed record ToolInfo(string Version, string Sha256);

public sealed record RulesInfo(string Version, string Sha256, string Source);

public sealed record ReportIntegrity(string ReportSha256);

public sealed record ScanReport(string ScanId, DateTimeOffset CreatedAt, string? SessionId, ToolInfo Tool,
    RulesInfo Rules, ScanResult Result, ReportIntegrity Integrity);

public static class ReportBuilder
{
    public static ScanReport Build(ScanResult result, ToolInfo tool, RulePack pack, string rulesSha256,
        string rulesSource, ReviewSession? session = null)
    {
        var report = new ScanReport(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, session?.Id, tool,
            new RulesInfo(pack.Version, rulesSha256, rulesSource), result, null!);
        // La huella es el SHA-256 del JSON del informe sin Integrity (los null no se escriben).
        string sha = Hashing.Sha256(JsonSerializer.SerializeToUtf8Bytes(report, JsonDefaults.Options));
        // The with expression keeps ScanId and CreatedAt exactly as they were when hashed.
        return report with { Integrity = new ReportIntegrity(sha) };
    }
}

public static class ReportStore
{
    public static void Save(ScanReport report, string path)
    {
        // GetFullPath gives a bare file name a directory, so GetDirectoryName has one to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(report, JsonDefaults.Options));
    }

    public static string DefaultFileName(ScanReport report) =>
        $"informe-calrarex-{report.CreatedAt:yyyyMMdd-HHmmss}-{report.ScanId[..8]}.json";
}

public static class ReportUploader
{
    private const int MaxAttempts = 4;

    public static async Task<UploadedReport> UploadAsync(ApiClient api, ScanReport report, ReviewSession session,
        CancellationToken ct, Action<int>? onAttempt = null)
    {
        // attempt counts from 1, and the catch filter lets the fourth failure, or any
        // non-retryable one, escape to the caller. Waits grow 2, 4 and 6 seconds between the four
        // attempts, and onAttempt receives the number of the attempt about to run: 2, 3, then 4.
        for (int attempt = 1; ; attempt++)
        {
            try { return await api.UploadReportAsync(report, session, ct); }
            catch (ApiException ex) when (attempt < MaxAttempts && IsRetryable(ex))
            {
                onAttempt?.Invoke(attempt + 1);
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            }
        }
    }

    /// <summary>Sin conexión, error del servidor (5xx) o demasiadas peticiones (429).</summary>
    public static bool IsRetryable(ApiException ex) => ex.Status is null or 429 or >= 500;
}
