// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on
// Linux. For the tests only; the program itself uses the real package. It encrypts for real with
// AES-GCM under a random 256-bit key kept per user (a file under the user's ApplicationData folder,
// created on first use). The optional entropy and the scope are bound in as associated data, so
// wrong data, entropy or scope throws CryptographicException as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object Gate = new();
    static byte[]? key;

    static byte[] Key()
    {
        lock (Gate)
        {
            if (key != null) return key;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProtectedData-stand-in");
            var file = Path.Combine(dir, "user.key");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                // Written aside and moved in without overwrite, so a process racing us keeps one key.
                var tmp = file + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
                try { File.Move(tmp, file, false); }
                catch (IOException) { File.Delete(tmp); }
            }
            return key = File.ReadAllBytes(file);
        }
    }

    static byte[] Aad(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    // Layout: nonce (12) + tag (16) + ciphertext.
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var buf = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(buf.AsSpan(0, 12));
        using var g = new AesGcm(Key(), 16);
        g.Encrypt(buf.AsSpan(0, 12), userData, buf.AsSpan(28), buf.AsSpan(12, 16), Aad(optionalEntropy, scope));
        return buf;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        var pt = new byte[encryptedData.Length - 28];
        using var g = new AesGcm(Key(), 16);
        g.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), pt, Aad(optionalEntropy, scope));
        return pt;
    }
}
