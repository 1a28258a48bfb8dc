/*
 * Seals a PIN for "pinUnlock" so that it never travels in plain text. The device's "pinChallenge"
 * answer carries a challenge id, a P-256 public key (base64 SubjectPublicKeyInfo) and a nonce. A
 * fresh key pair on this side agrees a secret with that key; HKDF-SHA256 over it, salted with the
 * nonce, gives an AES-256-GCM key that seals the PIN, with the challenge id as associated data.
 * The envelope carries this side's public key, so only the device can open it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Bradezo.Core;

public static class PinCrypto
{
    public static JsonObject Encrypt(JsonObject challenge, string pin)
    {
        var challengeId = challenge.Str("challengeId");
        byte[] devicePublicKey, nonce;
        try { devicePublicKey = Convert.FromBase64String(challenge.Str("publicKey")); nonce = Convert.FromBase64String(challenge.Str("nonce")); }
        catch (FormatException) { throw new RelayException("电脑返回的 PIN 验证信息无效"); }
        if (challengeId == "" || devicePublicKey.Length == 0 || nonce.Length < 16) throw new RelayException("电脑返回的 PIN 验证信息无效");
        using var device = ECDiffieHellman.Create();
        try { device.ImportSubjectPublicKeyInfo(devicePublicKey, out _); }
        catch (CryptographicException) { throw new RelayException("电脑返回的 PIN 验证信息无效"); }
        using var local = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var secret = local.DeriveRawSecretAgreement(device.PublicKey);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, nonce, Encoding.UTF8.GetBytes("pin-unlock"));
        var plain = Encoding.UTF8.GetBytes(pin);
        var iv = RandomNumberGenerator.GetBytes(12);
        var sealedPin = new byte[plain.Length];
        var tag = new byte[16];
        try
        {
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(iv, plain, sealedPin, tag, Encoding.UTF8.GetBytes(challengeId));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret); CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain);
        }
        return new JsonObject
        {
            ["challengeId"] = challengeId,
            ["clientPublicKey"] = Convert.ToBase64String(local.ExportSubjectPublicKeyInfo()),
            ["iv"] = Convert.ToBase64String(iv),
            ["ciphertext"] = Convert.ToBase64String(sealedPin),
            ["tag"] = Convert.ToBase64String(tag)
        };
    }
}
