/*
 * Decides where the app keeps its data, whether a newer release exists, and which rule pack the
 * scan uses. RuleStore starts from the rules embedded in the assembly. It prefers the saved
 * downloaded copy only when a public key loaded, its signature verifies and its version is higher.
 * TryUpdateAsync fetches a pack, verifies it, and saves it with its signature only when it is
 * newer than the current one. Packs are compared by parsing Pack.Version as System.Version.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Core.Update;

public static class StorePackage
{
    /// <summary>La carpeta de datos: la del paquete si se instaló desde Microsoft Store.</summary>
    public static string DataDir(string localAppData, string? familyName) => familyName is null
        ? Path.Combine(localAppData, "CalraRex", "Scanner")
        : Path.Combine(localAppData, "Packages", familyName, "LocalState");

    public static string? StoreUri(string? familyName) =>
        familyName is null ? null : "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID";
}

public static class UpdateChecker
{
    /// <summary>
    /// Three components, e.g. 1.4.2, so the comparison ignores the assembly's revision number.
    /// </summary>
    public static string CurrentVersion() => typeof(UpdateChecker).Assembly.GetName().Version!.ToString(3);

    /// <summary>La versión publicada si es más nueva que esta, si no null.</summary>
    public static async Task<AppRelease?> CheckAsync(ApiClient api, CancellationToken ct)
    {
        var latest = await api.GetLatestVersionAsync(ct);
        // A release version that doesn't parse counts as not newer. Components compare as numbers,
        // so 1.10.0 is newer than 1.9.3.
        return Version.TryParse(latest.Version, out var v) && v > Version.Parse(CurrentVersion()) ? latest : null;
    }
}

/// <summary>Source: `incluidas` o `descargadas`.</summary>
public sealed record LoadedRules(RulePack Pack, string Sha256, string Source);

public sealed class RuleVerifier
{
    private readonly ECDsa _key;

    public RuleVerifier(ECDsa key) => _key = key;

    /// <summary>
    /// The signature covers the exact bytes, hashed with SHA-256, and this overload expects the
    /// IEEE P1363 signature format.
    /// </summary>
    public bool Verify(byte[] data, byte[] signature) => _key.VerifyData(data, signature, HashAlgorithmName.SHA256);
}

/// <summary>Las reglas incluidas y las descargadas, que solo se usan si su firma es válida.</summary>
public sealed class RuleStore
{
    private readonly string _dir;
    private readonly RuleVerifier? _verifier;
    private readonly FileLogger _log;

    public RuleStore(string dir, RuleVerifier? verifier, FileLogger log)
    {
        _dir = dir;
        _verifier = verifier;
        _log = log;
    }

    /// <summary>
    /// The signature file sits beside the pack and must match its bytes exactly.
    /// </summary>
    private string PackPath => Path.Combine(_dir, "reglas.json");
    private string SignaturePath => Path.Combine(_dir, "reglas.sig");

    /// <summary>
    /// A null verifier makes LoadBest return only the bundled rules and TryUpdateAsync skip
    /// updates.
    /// </summary>
    public static RuleVerifier? TryCreateVerifier(FileLogger log)
    {
        try
        {
            var key = ECDsa.Create();
            key.ImportFromPem(Encoding.UTF8.GetString(Resource("reglas.pub.pem")));
            return new RuleVerifier(key);
        }
        catch (Exception ex)
        {
            log.Error("reglas", "no se puede comprobar la firma de las reglas; solo se usan las incluidas", ex);
            return null;
        }
    }

    public LoadedRules LoadBest()
    {
        // The bundled pack is parsed first so it can be returned whenever the saved copy is
        // rejected.
        var bundled = Parse(Resource("reglas.json"), "incluidas");
        if (_verifier is null || !File.Exists(PackPath)) return bundled;
        try
        {
            byte[] data = File.ReadAllBytes(PackPath);
            // A missing signature file throws FileNotFoundException, an IOException, so it falls
            // back to the bundled rules like an unreadable pack.
            if (!_verifier.Verify(data, File.ReadAllBytes(SignaturePath)))
            {
                _log.Warn("reglas", "las reglas guardadas no tienen una firma válida");
                return bundled;
            }
            var saved = Parse(data, "descargadas");
            // Equal versions keep the bundled pack.
            return IsNewer(saved, bundled) ? saved : bundled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Warn("reglas", "no se pudieron leer las reglas guardadas", ex);
            return bundled;
        }
    }

    public async Task<LoadedRules?> TryUpdateAsync(ApiClient api, LoadedRules current, CancellationToken ct)
    {
        if (_verifier is null) return null;
        var release = await api.GetRulesAsync(ct);
        byte[] data = Encoding.UTF8.GetBytes(release.Pack), signature = Convert.FromBase64String(release.Signature);
        // La firma se comprueba antes de leer nada del paquete.
        if (!_verifier.Verify(data, signature))
        {
            _log.Warn("reglas", "reglas descargadas con firma no válida");
            return null;
        }
        var fresh = Parse(data, "descargadas");
        // A pack that verifies but isn't newer than current is not saved, so the stored copy only
        // moves forward.
        if (!IsNewer(fresh, current)) return null;
        Directory.CreateDirectory(_dir);
        // The pack is written before its signature. LoadBest verifies the pair, so a mismatched
        // pair left by an interrupted write is rejected.
        File.WriteAllBytes(PackPath, data);
        File.WriteAllBytes(SignaturePath, signature);
        _log.Info("reglas", "reglas nuevas guardadas: " + fresh.Pack.Version);
        return fresh;
    }

    private static bool IsNewer(LoadedRules a, LoadedRules b) => Version.Parse(a.Pack.Version) > Version.Parse(b.Pack.Version);

    /// <summary>
    /// The hash is taken over the same raw bytes that were verified.
    /// </summary>
    private static LoadedRules Parse(byte[] data, string source) =>
        new(JsonSerializer.Deserialize<RulePack>(data, JsonDefaults.Options)!, Hashing.Sha256(data), source);

    private static byte[] Resource(string name)
    {
        // The resource must be embedded under exactly this manifest name.
        using var stream = typeof(RuleStore).Assembly.GetManifestResourceStream(name)!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
