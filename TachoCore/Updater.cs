using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TachoCore;

/// <summary>Manifeste de mise à jour publié par le CI (&lt;canal&gt;.json).</summary>
public class UpdateManifest
{
    public string Canal { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Taille { get; set; }
    public string Date { get; set; } = "";
    public List<string> Nouveautes { get; set; } = new();
}

/// <summary>Mise à jour automatique : manifeste, téléchargement et vérification.</summary>
public static class Updater
{
    public const string BaseUrl = "https://mises-a-jour.example/";
    /// <summary>Canal de mise à jour.</summary>
    public static string Canal => "partage";
    public static string ManifestUrl => (Environment.GetEnvironmentVariable("LECTEURCARTE_MAJ") is { Length: > 0 } maj ? maj : BaseUrl) + Canal + ".json";

    /// <summary>Parse et valide un manifeste JSON (lève si incohérent).</summary>
    public static UpdateManifest Parse(string json)
    {
        // Keys are matched case-insensitively, so both "version" and "Version" are accepted.
        var m = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new Exception("Manifeste vide");
        if (string.IsNullOrWhiteSpace(m.Version) || !Version.TryParse(Norm(m.Version), out _))
            throw new Exception("Version invalide dans le manifeste");
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var u) || u.Scheme != "https")
            throw new Exception("Adresse de téléchargement invalide (HTTPS obligatoire)");
        // The hash must be exactly 64 hex characters, the length of a SHA-256 digest written in
        // hex.
        if (m.Sha256 == null || m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
            throw new Exception("Empreinte SHA-256 invalide");
        return m;
    }

    /// <summary>Normalise "v1.2" en "1.2" et complète "1" en "1.0" (Version.Parse exige 2 composantes).</summary>
    static string Norm(string v)
    {
        // "v2" becomes "2.0"; Version.Parse rejects a single component.
        v = v.Trim().TrimStart('v', 'V');
        return v.Contains('.') ? v : v + ".0";
    }

    /// <summary>
    /// Throws if either string does not parse after normalising.
    /// </summary>
    public static bool IsNewer(string current, string remote)
        => Version.Parse(Norm(remote)) > Version.Parse(Norm(current));

    public static string Sha256Of(string file)
    {
        using var fs = File.OpenRead(file);
        // Lower-case hex; HashOk compares ignoring case anyway.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    public static bool HashOk(string file, string expected)
        => string.Equals(Sha256Of(file), expected?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static async Task<UpdateManifest> FetchAsync(HttpClient? http = null)
    {
        // Without an injected client a new one is created for this call and disposed at its end.
        using var own = http == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(15) } : null;
        http ??= own;
        // The tick count makes each query string unique so intermediate caches serve a fresh
        // manifest.
        var json = await http.GetStringAsync(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks); // anti-cache
        var m = Parse(json);
        // Rejects a manifest meant for another channel even though it was fetched from this
        // channel's URL.
        if (!string.Equals(m.Canal, Canal, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Mauvais canal (" + m.Canal + ")");
        return m;
    }

    /// <summary>Télécharge l'exe, vérifie le SHA-256, renvoie le chemin du fichier staged (exception si corrompu).</summary>
    public static async Task<string> DownloadAsync(UpdateManifest m, HttpClient? http = null)
    {
        using var own = http == null ? new HttpClient { Timeout = TimeSpan.FromMinutes(5) } : null;
        http ??= own;
        var dir = Path.Combine(Path.GetTempPath(), "LecteurCarte-maj");
        Directory.CreateDirectory(dir);
        // The file name embeds the manifest's Version; a second download of the same version
        // overwrites the earlier file.
        var dest = Path.Combine(dir, "LecteurCarte-" + m.Version + ".exe");
        // The stream and file are closed before hashing so the whole content is flushed to disk.
        using (var s = await http.GetStreamAsync(m.Url))
        using (var f = File.Create(dest)) await s.CopyToAsync(f);
        if (!HashOk(dest, m.Sha256))
        {
            // A failed delete is ignored; the exception below still reports the mismatch.
            try { File.Delete(dest); } catch { }
            throw new Exception("Fichier téléchargé corrompu (empreinte SHA-256 différente) : mise à jour annulée.");
        }

        return dest;
    }

    /// <summary>
    /// Contenu de l'aide .cmd : attend la fin du process, remplace l'exe, garde un .ancien, relance.
    /// Vérifie que le remplacement a bien eu lieu avant de relancer (sinon message d'erreur visible).
    /// </summary>
    public static string HelperScript(int pid, string newExe, string target)
        => "@echo off\nchcp 65001 >nul\nsetlocal\nset N=0\n:wait\ntasklist /fi \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul\nif not errorlevel 1 (\n  set /a N+=1\n  if %N% GEQ 60 goto fail\n  timeout /t 1 /nobreak >nul\n  goto wait\n)\ncopy /y \"" + target + "\" \"" + target + ".ancien\" >nul 2>&1\ncopy /y \"" + newExe + "\" \"" + target + "\" >nul\nif errorlevel 1 goto fail\nstart \"\" \"" + target + "\"\nexit /b 0\n:fail\necho La mise a jour n'a pas pu remplacer le programme. Fermez Lecteur Carte et relancez Installer.bat.\npause\n";
}
