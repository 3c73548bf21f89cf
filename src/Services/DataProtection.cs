using System.Security.Cryptography;
using System.Text;

namespace Tuner.Services;

/// <summary>
/// DPAPI (<c>CurrentUser</c> scope) sealing for credentials at rest. The entropy binds the
/// ciphertext to Tuner, so a blob copied out of the settings file cannot be unsealed without it.
/// </summary>
internal static class DataProtection
{
    /// <summary>
    /// Changing this string makes every stored blob unreadable; TryUnprotect then returns null and
    /// the credential must be re-entered.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("RenveVoTechnologies.Tuner/settings/v1");

    /// <summary>Seals <paramref name="plaintext"/>; null when protection fails (the caller must then not persist a secret field).</summary>
    internal static string? TryProtect(string plaintext)
    {
        // Empty input returns null just like a failure, so callers cannot tell an empty credential
        // from a failed seal.
        if (string.IsNullOrEmpty(plaintext))
        {
            return null;
        }
        try
        {
            var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(sealed_);
        }
        catch (Exception ex)
        {
            HlsAudioPlayer.Log("settings: could not protect the stored credential: " + ex.Message);
            return null;
        }
    }

    /// <summary>Unseals a blob produced by <see cref="TryProtect"/>; null when it cannot be opened (different user, or tampering).</summary>
    internal static string? TryUnprotect(string protectedBase64)
    {
        if (string.IsNullOrWhiteSpace(protectedBase64))
        {
            return null;
        }
        try
        {
            // Malformed base64 throws here and is handled below the same as a failed unseal.
            var cipher = Convert.FromBase64String(protectedBase64);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null; // treated as absent; the operator re-enters the credential
        }
    }
}
