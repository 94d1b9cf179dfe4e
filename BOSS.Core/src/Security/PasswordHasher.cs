/*
 * Hashes application passwords with PBKDF2-SHA256 and a random 16-byte salt into a dot-separated
 * string, and checks a password against such a string. Verify reads the iteration count and key
 * length back from the stored string, so hashes made with another count still verify.
 */
using System.Security.Cryptography;

namespace BOSS.Core.Security;

/// <summary>Hashing PBKDF2 des mots de passe applicatifs (Administrateur).</summary>
public static class PasswordHasher
{
    private const string Prefix = "pbkdf2";
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;

    public static string Hash(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return "";
        }

        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        // Format is "pbkdf2.100000.<salt>.<key>"; Base64 never contains a dot, so Verify's split
        // yields exactly four parts.
        return $"{Prefix}.{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string hash)
    {
        // An empty password hashes to "", which this check rejects, so an empty password never
        // verifies.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash))
        {
            return false;
        }

        string[] parts = hash.Split('.');
        if (parts.Length != 4 || parts[0] != Prefix || !int.TryParse(parts[1], out int iterations) || iterations <= 0)
        {
            return false;
        }

        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] key = Convert.FromBase64String(parts[3]);
            byte[] computed = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, key.Length);
            return CryptographicOperations.FixedTimeEquals(computed, key);
        }
        catch
        {
            return false;
        }
    }
}
