using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alletia;

/// Meldingen van wie ALLETIA gebruikt: categorie, melding, contact, een anonieme id,
/// de app-versie en de versie van het besturingssysteem.
static class Feedback
{
    const string Url = "https://feedback-relay.example/";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<int> Send(string category, string message, string contact, string key)
    {
        // The id is 12 hex characters of a hash of the key and machine name, so it stays stable
        // per machine without revealing either.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alletia-pc:" + key + Environment.MachineName)))[..12].ToLowerInvariant();
        var body = JsonSerializer.Serialize(new { category, message, contact, id, app = "ALLETIA voor Windows " + Update.Current.ToString(3), os = Environment.OSVersion.VersionString });
        // Returns the HTTP status code, or 0 when the request fails or times out after 15 seconds.
        try { return (int)(await Http.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json"))).StatusCode; }
        catch { return 0; }
    }
}
