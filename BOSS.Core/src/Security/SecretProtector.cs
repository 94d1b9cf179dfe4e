/*
 * Encrypts and decrypts stored secrets with Windows DPAPI in current-user scope plus fixed extra
 * entropy, carrying the result as Base64 text. Only the same Windows user can read values back,
 * and empty input maps to "" both ways.
 */
using System.Security.Cryptography;
using System.Text;

namespace BOSS.Core.Security;

/// <summary>Protection réversible (DPAPI, portée utilisateur) : jamais de secret en clair stocké.</summary>
public static class SecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BOSS.Sage.Evviro.v4");

    public static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return "";
        }

        byte[] data = Encoding.UTF8.GetBytes(plainText);
        byte[] protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    public static string Unprotect(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return "";
        }

        try
        {
            byte[] protectedData = Convert.FromBase64String(cipherText);
            byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return "";
        }
    }
}
