// Stand-in for the CalraRex web service, which cannot be had here: it answers the scanner's five calls
// from datos.json and keeps sessions and reports in memory. It signs reglas.json with clave.pem, the
// private half of core/reglas.pub.pem; a real deployment replaces both keys.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

StubApi.Create(args).Run();

public static class StubApi
{
    private sealed record Review(string Code, string Player, DateTimeOffset Expires);
    private sealed record Data(List<Review> Reviews, string LatestVersion, string DownloadUrl);
    private sealed record CodeRequest(string? Code);
    private sealed record PlayerRequest(string? Player);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        string Local(string name) => Path.Combine(AppContext.BaseDirectory, name);
        var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Local("datos.json")), json)!;
        var used = new HashSet<string>();
        var sessions = new ConcurrentDictionary<string, string>(); // id → token
        var reports = new ConcurrentDictionary<string, JsonElement>();

        static IResult Error(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);

        // Una revisión se abre una sola vez, con su código o con el nombre del jugador.
        IResult Open(Review review)
        {
            lock (used) if (!used.Add(review.Code)) return Error(409, "codigo_usado", "Este código ya se ha usado.");
            string id = Guid.NewGuid().ToString("N"), token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            sessions[id] = token;
            return Results.Json(new { id, token });
        }

        app.MapPost("/sesiones", (CodeRequest body) =>
        {
            var review = data.Reviews.Find(r => string.Equals(r.Code, body.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (review is null) return Error(404, "codigo_no_valido", "Ese código no existe.");
            if (review.Expires < DateTimeOffset.UtcNow)
                return Error(410, "codigo_caducado", "Ese código ha caducado. Pide otro al Staff.");
            return Open(review);
        });

        app.MapPost("/sesiones/jugador", (PlayerRequest body) =>
        {
            var review = data.Reviews.Find(r => string.Equals(r.Player, body.Player, StringComparison.OrdinalIgnoreCase)
                && r.Expires > DateTimeOffset.UtcNow && !used.Contains(r.Code));
            return review is null ? Error(404, "sin_revision", "No hay ninguna revisión abierta para ese jugador.") : Open(review);
        });

        app.MapPost("/sesiones/{id}/informes", (string id, HttpRequest request, JsonElement report) =>
        {
            if (!sessions.TryGetValue(id, out var token) || request.Headers.Authorization != "Bearer " + token)
                return Error(401, "sesion_no_valida", "La sesión no es válida.");
            string reportId = Guid.NewGuid().ToString("N");
            reports[reportId] = report;
            return Results.Json(new { reportId });
        });

        app.MapGet("/reglas", () =>
        {
            byte[] pack = File.ReadAllBytes(Local("reglas.json"));
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(Local("clave.pem")));
            return Results.Json(new { pack = System.Text.Encoding.UTF8.GetString(pack), signature = Convert.ToBase64String(key.SignData(pack, HashAlgorithmName.SHA256)) });
        });

        app.MapGet("/version", () => Results.Json(new { version = data.LatestVersion, url = data.DownloadUrl }));
        return app;
    }
}
