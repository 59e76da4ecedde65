/*
 * Encrypts any value as UTF-8 JSON into an AES-GCM envelope under a 64-character lowercase hex
 * pairing key, and reverses that on receipt. The same key also yields the relay room name, so both
 * devices meet without sending the key. Key parsing runs inside every crypto call, so a malformed
 * key throws before any data is touched. Replies and record inventories are checked before they
 * are trusted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ChatAIBox.Core;

public interface IAppStorage
{
    bool IsPhone { get; }
    Task<Settings?> ReadSettingsAsync();
    Task SaveSettingsAsync(Settings value);
    Task<AppState?> ReadStateAsync();
    Task SaveStateAsync(AppState state);
    /// <summary>On the phone, keeps a chat's records before sync replaces that chat; null refuses replacements.</summary>
    Func<AppState, Task>? ReplacementBackup => null;
}

/// <summary>AES-GCM 用于两端自行生成和保存的 64 位密钥；中继服务器只接收密文。</summary>
public static partial class SyncCrypto
{
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex KeyPattern();

    public static byte[] Key(string key) => KeyPattern().IsMatch(key)
       ? Convert.FromHexString(key)
       : throw new InvalidDataException("配对密钥必须为 64 位十六进制字符");

    public static Envelope Seal<T>(T value, string key)
    {
        var plain = Encoding.UTF8.GetBytes(Json.Write(value));
        // The 16-byte tag is reserved here so that ciphertext plus tag stays within the limit that
        // Open enforces on the decoded blob.
        if (plain.Length > Limits.MaxEnvelopeBytes - 16) throw new InvalidDataException("同步数据过大");
        var nonce = RandomNumberGenerator.GetBytes(12); var data = new byte[plain.Length]; var tag = new byte[16];
        using (var gcm = new AesGcm(Key(key), 16)) gcm.Encrypt(nonce, plain, data, tag);
        // Tag bytes are appended after the ciphertext; Open splits them off as the last 16 bytes.
        return new(1, Convert.ToBase64String(nonce), Convert.ToBase64String([.. data, .. tag]));
    }

    public static T Open<T>(Envelope box, string key)
    {
        var nonce = Convert.FromBase64String(box.Nonce); var blob = Convert.FromBase64String(box.Ciphertext);
        if (box.V != 1 || nonce.Length != 12 || blob.Length < 16 || blob.Length > Limits.MaxEnvelopeBytes) throw new InvalidDataException("加密信封无效");
        var data = new byte[blob.Length - 16];
        // Decryption throws a CryptographicException on a wrong key or altered data, before any
        // JSON is parsed.
        using (var gcm = new AesGcm(Key(key), 16)) gcm.Decrypt(nonce, blob.AsSpan(0, data.Length), blob.AsSpan(data.Length), data);
        return Json.Read<T>(Encoding.UTF8.GetString(data));
    }

    /// <summary>密钥派生的匿名频道；中继只按该值匹配两端的长轮询。</summary>
    public static string Room(string key) => Convert.ToHexStringLower(HMACSHA256.HashData(Key(key), Encoding.UTF8.GetBytes("ChatAIBox relay channel v1")));

    public static void ValidateResponse(SyncMessage value, string id)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 300000 ms allows five minutes of clock difference in either direction.
        if (value.Kind != "response" || value.Id != id || Math.Abs(now - value.At) > 300000) throw new InvalidDataException("同步响应验证失败");
    }

    /// <summary>显式 Windows 会话清单；电脑端收到后按记录回传缺失数据。</summary>
    public static Dictionary<string, string>? Inventory(string[][]? known)
    {
        if (known is null) return null;
        if (known.Length > Limits.MaxRecords) throw new InvalidDataException("同步清单过大");
        var inventory = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each entry must hold exactly two strings: an id of 1 to 160 characters and a
        // 53-character value. A null entry or a repeated id rejects the whole list.
        foreach (var item in known) if (item is not { Length: 2 } || item[0] is not { Length: > 0 and <= 160 } || item[1]?.Length != 53 || !inventory.TryAdd(item[0], item[1])) throw new InvalidDataException("同步清单无效");
        return inventory;
    }
}
