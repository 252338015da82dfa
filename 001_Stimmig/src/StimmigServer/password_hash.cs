using System.Security.Cryptography;
using System.Text;

namespace StimmigServer;

/// <summary>A password, kept as a salted PBKDF2-SHA256 hash rather than in the clear.</summary>
internal sealed class password_hash
{
    const string scheme = "pbkdf2-sha256";
    const int usual_iterations = 600_000;

    private int iterations;
    private byte[] salt;
    private byte[] hash;

    /// <summary>A short fingerprint of the kept hash.</summary>
    public readonly string stamp;

    public password_hash(int iterations, byte[] salt, byte[] hash, string encoded)
    {
        this.iterations = iterations;
        this.salt = salt;
        this.hash = hash;
        // The stamp is the first 8 bytes of the SHA-256 of the kept line, which gives 16 hex
        // characters. It changes whenever the iterations, the salt or the hash change.
        stamp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(encoded)), 0, 8);
    }

    /// <summary>Reads a line kept by create, or null when the line is malformed or its workfactor is below
    /// 100,000 iterations.</summary>
    public static password_hash? parse(string? kept)
    {
        string[] parts = (kept ?? "").Trim().Split(':');
        // A line such as "pbkdf2-sha256:600000:<salt>:<hash>" splits into four parts. A workfactor
        // below 100,000 makes the whole line count as unreadable.
        if (parts.Length != 4 || parts[0] != scheme || !int.TryParse(parts[1], out int iterations) || iterations < 100_000)
            return null;
        try
        {
            // Odd-length or non-hex text throws FormatException, which is caught below.
            byte[] salt = Convert.FromHexString(parts[2]), hash = Convert.FromHexString(parts[3]);
            // The salt must be at least 16 bytes and the hash exactly 32, as create makes them.
            return salt.Length >= 16 && hash.Length == 32 ? new password_hash(iterations, salt, hash, string.Join(':', parts)) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>A new line to keep for the password, with its own random salt and the usual workfactor.</summary>
    public static string create(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, usual_iterations, HashAlgorithmName.SHA256, 32);
        return $"{scheme}:{usual_iterations}:{Convert.ToHexStringLower(salt)}:{Convert.ToHexStringLower(hash)}";
    }

    /// <summary>Whether this is the password that made this hash.</summary>
    public bool verify(string password)
    {
        // This uses the kept iterations, not usual_iterations, so lines kept with another
        // workfactor still verify.
        byte[] asked = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
        // The comparison takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(asked, hash);
    }
}
