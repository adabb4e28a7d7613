// Stand-in for the DaltaNia ad service: the apps, ad units, pending installs and web sites it reads from its data folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaltaNiaAdService;

/// <summary>An app registered with the ad service (data/apps.json).</summary>
/// <param name="PublicKey">EC P-256 public key, base64 SubjectPublicKeyInfo.</param>
/// <param name="SecretKey">The matching private key, base64 PKCS#8: what the SDK is given as its secret key.</param>
/// <param name="AdRotationInterval">Seconds between two ads of a unit.</param>
public sealed record AppInfo(
    string AppId,
    string Name,
    string PublicKey,
    string SecretKey,
    string Region,
    bool AdClosable,
    int AdRotationInterval,
    string[] Units)
{
    /// <summary>Whether <paramref name="signature"/> (base64 DER ECDSA P-256/SHA-256) signs the UTF-8 text with this app's key.</summary>
    public bool Verifies(string? text, string? signature)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(signature))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }
}

/// <summary>Everything the service knows that does not change while it runs.</summary>
public sealed class ServiceData
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    ServiceData(string folder, Dictionary<string, AppInfo> apps, Dictionary<string, JsonArray> units,
        JsonArray pendingInstalls, Dictionary<string, string> sites)
    {
        Folder = folder;
        Apps = apps;
        Units = units;
        PendingInstalls = pendingInstalls;
        Sites = sites;
    }

    /// <summary>The data folder.</summary>
    public string Folder { get; }

    /// <summary>Apps by app id.</summary>
    public IReadOnlyDictionary<string, AppInfo> Apps { get; }

    /// <summary>The ads of each unit (as the SDK's Advertisement reads them), by unit id.</summary>
    public IReadOnlyDictionary<string, JsonArray> Units { get; }

    /// <summary>Store apps that a player clicked in an ad and may have installed since (PendingInstallApp fields).</summary>
    public JsonArray PendingInstalls { get; }

    /// <summary>Host name of each web site served from data/www, and its folder there.</summary>
    public IReadOnlyDictionary<string, string> Sites { get; }

    /// <summary>The folder that holds the files of a web site.</summary>
    public string SiteFolder(string site) => Path.Combine(Folder, "www", site);

    public static ServiceData Load(string folder)
    {
        T Read<T>(string file) =>
            JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(folder, file)), Options)
            ?? throw new InvalidDataException($"{file} is empty");

        var apps = Read<List<AppInfo>>("apps.json").ToDictionary(a => a.AppId);
        var units = Read<Dictionary<string, JsonArray>>("units.json");
        var pending = Read<JsonArray>("pending-installs.json");
        var sites = Read<Dictionary<string, string>>("sites.json");
        return new ServiceData(folder, apps, units, pending, sites);
    }
}
