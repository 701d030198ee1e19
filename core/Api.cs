/*
 * Wraps the CalraRex web service in typed calls: opening a review session by code or by player,
 * uploading a scan report under a session, and fetching the signed rules and the latest app
 * release. Every call goes through SendAsync. It serializes the body with the shared JSON options
 * and adds a bearer token only for the upload. It also turns transport failures and non-success
 * replies into ApiException with an error code. Callers tell failures apart by ErrorCode and
 * Status, and a session returned by one of the open calls supplies both the id in the upload path
 * and its token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Api;

public sealed record ReviewSession(string Id, string Token);

public sealed record UploadedReport(string ReportId);

/// <summary>Pack: el JSON de las reglas; Signature: su firma ECDSA en base64.</summary>
public sealed record RulesRelease(string Pack, string Signature);

public sealed record AppRelease(string Version, string Url);

public sealed class ApiException : Exception
{
    /// <summary>
    /// Status is null when no response arrived, as with sin_conexion; ReportUploader relies on that
    /// to treat a lost connection as retryable.
    /// </summary>
    public ApiException(string errorCode, string message, int? status) : base(message)
    {
        ErrorCode = errorCode;
        Status = status;
    }

    public string ErrorCode { get; }
    /// <summary>El código HTTP, o null si no hubo respuesta.</summary>
    public int? Status { get; }
}

/// <summary>Cliente del servicio web de CalraRex. Los errores llegan como `{error, message}`.</summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    public ApiClient(Uri baseAddress, string version)
    {
        // Relative paths such as "sesiones" resolve against BaseAddress, so it needs a trailing
        // slash for them to be appended instead of replacing its last segment. After 30 seconds a
        // request is abandoned with TaskCanceledException, which SendAsync maps to sin_conexion.
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"CalraRexScanner/{version}");
    }

    public Task<ReviewSession> OpenSessionAsync(string code, ToolInfo tool, CancellationToken ct) =>
        SendAsync<ReviewSession>(HttpMethod.Post, "sesiones", new { code, tool }, null, ct);

    /// <summary>null si el jugador no tiene ninguna revisión abierta.</summary>
    public async Task<ReviewSession?> OpenSessionForPlayerAsync(string player, ToolInfo tool, CancellationToken ct)
    {
        // Only the sin_revision error code becomes null; every other failure, including no
        // connection, still propagates.
        try { return await SendAsync<ReviewSession>(HttpMethod.Post, "sesiones/jugador", new { player, tool }, null, ct); }
        catch (ApiException ex) when (ex.ErrorCode == "sin_revision") { return null; }
    }

    /// <summary>
    /// The session id is escaped because it becomes a path segment, and the session token is the
    /// only bearer credential this client sends.
    /// </summary>
    public Task<UploadedReport> UploadReportAsync(ScanReport report, ReviewSession session, CancellationToken ct) =>
        SendAsync<UploadedReport>(HttpMethod.Post, $"sesiones/{Uri.EscapeDataString(session.Id)}/informes", report, session.Token, ct);

    public Task<RulesRelease> GetRulesAsync(CancellationToken ct) => SendAsync<RulesRelease>(HttpMethod.Get, "reglas", null, null, ct);

    public Task<AppRelease> GetLatestVersionAsync(CancellationToken ct) => SendAsync<AppRelease>(HttpMethod.Get, "version", null, null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        // Passing the runtime type makes anonymous bodies and records serialize with all their
        // properties under snake_case names.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, ct); }
        // Un tiempo agotado llega como cancelación, pero no la ha pedido quien llama.
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new ApiException("sin_conexion", "No hay conexión con CalraRex.", null);
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            // A success reply whose JSON body is null yields null here, which becomes
            // respuesta_no_valida carrying the status.
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, ct)
                    ?? throw new ApiException("respuesta_no_valida", "El servicio ha dado una respuesta vacía.", status);
            ApiError? error = null;
            // A body that isn't valid JSON is ignored so the status still produces an exception,
            // e.g. a 502 with an HTML page gives error_http and "El servicio ha respondido 502.".
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(JsonDefaults.Options, ct); }
            catch (JsonException) { }
            throw new ApiException(error?.Error ?? "error_http", error?.Message ?? $"El servicio ha respondido {status}.", status);
        }
    }

    /// <summary>
    /// The shape of the service's error body, read with snake_case names to match its error and
    /// message fields.
    /// </summary>
    private sealed record ApiError(string? Error, string? Message);

    public void Dispose() => _http.Dispose();
}
