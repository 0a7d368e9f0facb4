using System.Security.Cryptography;
using System.Text;

namespace Quantum.FrameWorkCore.Encrypt;

/// <summary>
/// Encrypts text that health results show (connection strings, config, service urls) so that only
/// who holds the pass phrase reads it. AES-256-CBC; the key is PBKDF2-SHA256 (10000 rounds) of the
/// pass phrase with a random 16-byte salt; the result is Base64 of salt + IV + cipher text.
/// </summary>
public static class SaltEncrypt
{
    private const string PassPhrase = "Quantum.FrameWorkCore.SaltEncrypt";

    public static string SaltEncryptString(string text)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(PassPhrase, salt, 10000, HashAlgorithmName.SHA256, 32);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? string.Empty), aes.IV);
        return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
    }
}
