/*
 * Checks the scanner's client side against the stub service, which runs inside the test process on
 * a free local port. One StubFixture is shared by every test in the class, so state the stub holds
 * in memory, such as used codes, lasts across tests. Report builds a real report from a
 * one-process fake scan using rules loaded from an empty folder. The tests cover opening sessions
 * and uploading reports, how connection and refusal errors are classified for retry, the self-hash
 * of a saved report, signed rule downloads with fallback, and the app version check.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Update;
using CalraRex.Scanner.Core.Util;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CalraRex.Scanner.Tests;

/// <summary>El servicio de prueba (stubs/Api), arrancado en este proceso en un puerto libre.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port, and once StartAsync has run, _app.Urls holds the
    /// address actually bound.
    /// </summary>
    private readonly WebApplication _app = StubApi.Create(["--urls", "http://127.0.0.1:0"]);
    public string Dir { get; } = Directory.CreateTempSubdirectory("calrarex").FullName;
    public FileLogger Log { get; private set; } = null!;
    public ApiClient Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        Log = new FileLogger(Dir, s => s);
        // The trailing slash keeps relative request paths under the base address instead of
        // replacing its last segment.
        Api = new ApiClient(new Uri(_app.Urls.First() + "/"), "1.0.0");
    }

    public async Task DisposeAsync()
    {
        // The client and the log file are closed before the server stops and the folder is
        // deleted, so the log file is released when the folder is removed.
        Api.Dispose();
        Log.Dispose();
        await _app.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}

public sealed class ServiceTests(StubFixture stub) : IClassFixture<StubFixture>
{
    private static readonly ToolInfo Tool = new("1.0.0", new string('0', 64));

    private ScanReport Report(ReviewSession? session = null)
    {
        // The "vacia" folder holds no downloaded rules and there is no verifier, so LoadBest falls
        // back to whatever rules it ships with.
        var rules = new RuleStore(Path.Combine(stub.Dir, "vacia"), null, stub.Log).LoadBest();
        var platform = new FakePlatform(new ProcessInfo(5, "autoclicker.exe", null, null)).Services(stub.Dir);
        var result = new ScanPipeline().Run(new ScanContext(platform, rules.Pack, stub.Log));
        return ReportBuilder.Build(result, Tool, rules.Pack, rules.Sha256, rules.Source, session);
    }

    [Fact]
    public async Task CodeOpensSessionOnceAndReportIsUploaded()
    {
        var session = await stub.Api.OpenSessionAsync("K7Q2-M9TX", Tool, default);
        var uploaded = await ReportUploader.UploadAsync(stub.Api, Report(session), session, default);
        Assert.False(string.IsNullOrEmpty(uploaded.ReportId));

        // The stub records each code when its session opens, so a second attempt in the same
        // fixture is refused with codigo_usado.
        var again = await Assert.ThrowsAsync<ApiException>(() => stub.Api.OpenSessionAsync("K7Q2-M9TX", Tool, default));
        Assert.Equal("codigo_usado", again.ErrorCode);
        // The stub answers 404 for a player without an open review, and the client is expected to
        // turn that into null rather than throw.
        Assert.Null(await stub.Api.OpenSessionForPlayerAsync("Nadie", Tool, default));
    }

    [Fact]
    public async Task NoConnectionIsRetryableButRefusedCodeIsNot()
    {
        // Binding to port 0 and stopping at once yields a local port with nothing listening, so
        // the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var closed = new ApiClient(new Uri($"http://127.0.0.1:{port}/"), "1.0.0");
        var offline = await Assert.ThrowsAsync<ApiException>(() => closed.GetLatestVersionAsync(default));
        Assert.Equal("sin_conexion", offline.ErrorCode);
        Assert.True(ReportUploader.IsRetryable(offline));

        var refused = await Assert.ThrowsAsync<ApiException>(() => stub.Api.OpenSessionAsync("NO-EXISTE", Tool, default));
        Assert.Equal(("codigo_no_valido", 404), (refused.ErrorCode, refused.Status));
        Assert.False(ReportUploader.IsRetryable(refused));
    }

    [Fact]
    public void SavedReportCarriesHashOfItselfWithoutIntegrity()
    {
        var report = Report();
        // The file goes into a subfolder that does not exist yet, and the name comes from
        // DefaultFileName.
        string path = Path.Combine(stub.Dir, "informes", ReportStore.DefaultFileName(report));
        ReportStore.Save(report, path);

        var read = JsonSerializer.Deserialize<ScanReport>(File.ReadAllBytes(path), JsonDefaults.Options)!;
        // Serializing the read report with Integrity set to null, using the same options, must
        // give exactly the bytes that were hashed, so the stored hash covers everything but
        // itself.
        byte[] withoutIntegrity = JsonSerializer.SerializeToUtf8Bytes(read with { Integrity = null! }, JsonDefaults.Options);
        Assert.Equal(Hashing.Sha256(withoutIntegrity), read.Integrity.ReportSha256);
        Assert.Equal("Autoclicker: autoclicker.exe (pid 5)", Assert.Single(read.Result.Findings).Evidence);
        Assert.EndsWith(".json", path);
    }

    [Fact]
    public async Task DownloadedRulesAreVerifiedSavedAndPreferred()
    {
        string dir = Path.Combine(stub.Dir, "reglas");
        var verifier = RuleStore.TryCreateVerifier(stub.Log);
        var store = new RuleStore(dir, verifier, stub.Log);
        var bundled = store.LoadBest();
        Assert.Equal(("incluidas", "2026.12.1"), (bundled.Source, bundled.Pack.Version));
        // Without a verifier the downloaded pack is not accepted, so the update gives null.
        Assert.Null(await new RuleStore(dir, null, stub.Log).TryUpdateAsync(stub.Api, bundled, default));

        var fresh = await store.TryUpdateAsync(stub.Api, bundled, default);
        Assert.Equal(("descargadas", "2026.12.2"), (fresh!.Source, fresh.Pack.Version));
        // A new store on the same folder prefers the verified download over the bundled pack.
        Assert.Equal(fresh.Sha256, new RuleStore(dir, verifier, stub.Log).LoadBest().Sha256);

        byte[] signature = File.ReadAllBytes(Path.Combine(dir, "reglas.sig"));
        // Flipping one bit of the stored signature makes verification fail, so loading falls back
        // to the bundled rules.
        signature[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(dir, "reglas.sig"), signature);
        Assert.Equal("incluidas", new RuleStore(dir, verifier, stub.Log).LoadBest().Source);
    }

    [Fact]
    public async Task NewerAppVersionIsOffered()
    {
        // The version comes from the stub's datos.json and is expected to be newer than the
        // client's 1.0.0.
        var release = await UpdateChecker.CheckAsync(stub.Api, default);
        Assert.Equal("1.1.0", release!.Version);
        Assert.StartsWith("https://", release.Url);
    }
}
