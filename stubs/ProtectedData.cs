// Stand-in da DPAPI do Windows (System.Security.Cryptography.ProtectedData) para a build Linux:
// AES-GCM com chave derivada de /etc/machine-id. Dados adulterados lançam CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static byte[] Chave(byte[]? entropia)
    {
        var maquina = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes("AppPrint:" + maquina), .. entropia ?? []]);
    }

    /// <summary>
    /// Scope is ignored: the key depends only on the machine ID and entropy, so CurrentUser data is
    /// not tied to the user as Windows DPAPI ties it.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cifrado = new byte[userData.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(Chave(optionalEntropy), 16);
        aes.Encrypt(nonce, userData, cifrado, tag);
        return [.. nonce, .. tag, .. cifrado];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Dados protegidos inválidos.");
        var limpo = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Chave(optionalEntropy), 16);
        aes.Decrypt(encryptedData[..12], encryptedData[28..], encryptedData[12..28], limpo);
        return limpo;
    }
}
