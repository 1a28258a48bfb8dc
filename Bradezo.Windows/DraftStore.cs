/*
 * Keeps unsent drafts on disk, one file per account, device, provider and conversation. Each file
 * is sealed with AES-GCM under the 32-byte key from that device's grant, with the draft's identity
 * as associated data, so a draft can be read only while its device is unlocked with the same key.
 * A file that fails to open throws, and the caller keeps it untouched.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bradezo.Windows;

public sealed class DraftAttachment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "";
    public byte[] Data { get; set; } = [];
}

public sealed class DraftRecord
{
    public string Account { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ThreadKey { get; set; } = "";
    public string Text { get; set; } = "";
    public string? ProjectId { get; set; }
    public string? ModelId { get; set; }
    public string? Effort { get; set; }
    public List<DraftAttachment> Attachments { get; set; } = [];
}

/// <summary>
/// Device keys and sealed files shared by the draft and protocol stores. Keys are copied on
/// Unlock, because the caller zeroes its own copy, and zeroed again on Lock.
/// </summary>
public abstract class DeviceFileStore(string root)
{
    private readonly Dictionary<string, byte[]> keys = new();

    public void Unlock(string deviceId, byte[] key)
    {
        if (key.Length != 32) throw new ArgumentException("授权密钥无效");
        Lock(deviceId);
        keys[deviceId] = (byte[])key.Clone();
    }

    public void Lock(string deviceId)
    {
        if (keys.Remove(deviceId, out var key)) CryptographicOperations.ZeroMemory(key);
    }

    public void LockAll()
    {
        foreach (var id in keys.Keys.ToArray()) Lock(id);
    }

    private byte[] Key(string deviceId) => keys.TryGetValue(deviceId, out var key) ? key : throw new InvalidOperationException("电脑已锁定");

    /// <summary>
    /// The identity names the file (hashed) and is bound into the seal, so a file moved to another
    /// identity does not open.
    /// </summary>
    private string PathOf(string identity) => Path.Combine(root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant());

    protected T? Read<T>(string deviceId, string identity) where T : class
    {
        var key = Key(deviceId);
        var path = PathOf(identity);
        if (!File.Exists(path)) return null;
        var sealedBytes = File.ReadAllBytes(path);
        if (sealedBytes.Length < 28) throw new CryptographicException("文件已损坏");
        var plain = new byte[sealedBytes.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(identity));
        return JsonSerializer.Deserialize<T>(plain);
    }

    protected void Write<T>(string deviceId, string identity, T value)
    {
        var key = Key(deviceId);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        var sealedBytes = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, 12));
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(sealedBytes.AsSpan(0, 12), plain, sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), Encoding.UTF8.GetBytes(identity));
        Directory.CreateDirectory(root);
        var path = PathOf(identity);
        File.WriteAllBytes(path + ".tmp", sealedBytes);
        File.Move(path + ".tmp", path, true);
    }

    protected void Delete(string deviceId, string identity)
    {
        Key(deviceId);
        File.Delete(PathOf(identity));
    }
}

public sealed class DraftStore(string dataDir) : DeviceFileStore(Path.Combine(dataDir, "drafts"))
{
    private static string Identity(string account, string deviceId, string provider, string threadKey) => string.Join("\n", "draft", account, deviceId, provider, threadKey);

    public DraftRecord? Load(string account, string deviceId, string provider, string threadKey) => Read<DraftRecord>(deviceId, Identity(account, deviceId, provider, threadKey));

    public void Save(DraftRecord record) => Write(record.DeviceId, Identity(record.Account, record.DeviceId, record.Provider, record.ThreadKey), record);

    public void Remove(string account, string deviceId, string provider, string threadKey) => Delete(deviceId, Identity(account, deviceId, provider, threadKey));
}
