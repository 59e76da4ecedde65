/*
 * Stores settings and chat records in one per-user folder, and encrypts each file with Windows
 * DPAPI for the current user. The folder comes from the test-profile environment variable when it
 * is set, and otherwise is a fixed folder under roaming application data. Reading or saving
 * records first takes a lease on a lock file in that folder, so a second process using the same
 * folder fails before it touches any records. When this folder has no settings, reading falls back
 * to two older install folders and decodes their older encryption formats.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ChatAIBox.Core;
namespace ChatAIBox;
public sealed class NativeStorage : IAppStorage
{
    /// <summary>
    /// Keyed by root folder, ignoring case, so spellings that differ only in case share one lease.
    /// Nothing here removes or closes an entry, so a lease lasts for the rest of the process.
    /// </summary>
    static readonly Dictionary<string, FileStream> stateLeases=new(StringComparer.OrdinalIgnoreCase);
    void AcquireStateLease()
    {
        lock(stateLeases)
        {
            if(stateLeases.ContainsKey(Root))return;
            // FileShare.Read lets others read the lock file, but any other opener that asks for
            // write access gets an IOException, which is rethrown with the user-facing message.
            try{stateLeases[Root]=new(Path.Combine(Root,"records.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.Read);}
            catch(IOException e){throw new IOException("此聊天资料目录已在另一个本地保存实例中打开，请先退出那个实例，再打开本程序。",e);}
        }
    }
    public static string? ProfileOverride=>Environment.GetEnvironmentVariable("CHATAIBOX_NATIVE_TEST_PROFILE");
    public string Root{get;}
    public bool IsPhone=>false;
    public NativeStorage(){Root=GetRoot();Directory.CreateDirectory(Root);}
    string GetRoot(){var o=ProfileOverride;return string.IsNullOrEmpty(o)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ChatAIBox.Native"):Path.GetFullPath(o);}
    public async Task<Settings?> ReadSettingsAsync()
    {
        var f=Path.Combine(Root,"settings.bin");
        if(File.Exists(f))return Json.Read<Settings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(await File.ReadAllBytesAsync(f),null,DataProtectionScope.CurrentUser)));
        // A test profile never imports settings from older installs.
        if(ProfileOverride!=null)return null;
        // The folders are tried in this order and the first settings.bin found wins. The imported
        // settings are only returned, not written into this folder.
        foreach(var name in new[]{"ChatAIBox","chatai-box"})
        {
            var old=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),name);
            var envelope=Path.Combine(old,"settings.bin");
            if(File.Exists(envelope))return Json.Read<Settings>(DecryptLegacy(await File.ReadAllBytesAsync(envelope),Path.Combine(old,"Local State")));
        }
        return null;
    }
    public async Task SaveSettingsAsync(Settings value)
    {
        var b=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(value)),null,DataProtectionScope.CurrentUser);
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the previous settings.bin in place.
        var f=Path.Combine(Root,"settings.bin");await File.WriteAllBytesAsync(f+".tmp",b);File.Move(f+".tmp",f,true);
    }
    public async Task<AppState?> ReadStateAsync()
    {
        AcquireStateLease();
        var f=Path.Combine(Root,"records.bin");
        if(!File.Exists(f))return null;
        try
        {
            var bytes=ProtectedData.Unprotect(await File.ReadAllBytesAsync(f),null,DataProtectionScope.CurrentUser);
            try
            {
                var state=Json.Read<AppState>(Encoding.UTF8.GetString(bytes));
                // Built only so that anything it throws is caught below and reported as the same
                // read failure.
                _=new RecordStore(state);
                return state;
            }finally{CryptographicOperations.ZeroMemory(bytes);}
        }
        catch(Exception e){throw new IOException("无法读取电脑本地聊天库。原文件和 records.bin.bak 已保留，请勿清空资料目录；可从聊天备份恢复。",e);}
    }
    public async Task SaveStateAsync(AppState state)
    {
        AcquireStateLease();
        var plain=Encoding.UTF8.GetBytes(Json.Write(state));
        byte[] bytes;
        // The plaintext JSON buffer is zeroed once it is encrypted, even if Protect throws.
        try{bytes=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);}
        finally{CryptographicOperations.ZeroMemory(plain);}
        var f=Path.Combine(Root,"records.bin");
        // A fresh GUID suffix gives each save its own temp file, and CreateNew fails rather than
        // overwrite an existing one.
        var temporary=f+".tmp-"+Guid.NewGuid().ToString("N");
        try
        {
            var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough|FileOptions.Asynchronous);
            // Flush(true) pushes the bytes through to disk before the swap below, so the file that
            // replaces records.bin is complete.
            try{await stream.WriteAsync(bytes);await stream.FlushAsync();stream.Flush(true);}finally{await stream.DisposeAsync();}
            // File.Replace keeps the previous records as records.bin.bak. On the first save there
            // is nothing to replace, so a plain move is used.
            if(File.Exists(f))File.Replace(temporary,f,f+".bak",true);else File.Move(temporary,f);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    internal static string DecryptLegacy(byte[] bytes,string localState)
    {
        // Blobs longer than 31 bytes that start with v10 or v11 are AES-GCM: a 3-byte prefix, a
        // 12-byte nonce, the ciphertext and a 16-byte tag. Anything else is treated as plain DPAPI
        // data.
        var modern=bytes.Length>31&&Encoding.ASCII.GetString(bytes,0,3) is "v10" or "v11";
        if(!modern)return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes,null,DataProtectionScope.CurrentUser));
        var encryptedKey=JsonNode.Parse(File.ReadAllText(localState))?["os_crypt"]?["encrypted_key"]?.GetValue<string>()??throw new InvalidDataException("旧版凭据密钥缺失");
        // The key is base64 text whose decoded bytes must start with the five ASCII bytes DPAPI.
        // That prefix is dropped before the remaining bytes are unprotected.
        var wrapped=Convert.FromBase64String(encryptedKey);if(wrapped.Length<=5||Encoding.ASCII.GetString(wrapped,0,5)!="DPAPI")throw new InvalidDataException("旧版凭据加密格式不受支持");
        var key=ProtectedData.Unprotect(wrapped.AsSpan(5).ToArray(),null,DataProtectionScope.CurrentUser);
        // For a 100-byte blob, the result is 100-31=69 bytes: the nonce is bytes 3–14, the
        // ciphertext is bytes 15–83 and the tag is bytes 84–99.
        var result=new byte[bytes.Length-31];using var gcm=new AesGcm(key,16);
        gcm.Decrypt(bytes.AsSpan(3,12),bytes.AsSpan(15,result.Length),bytes.AsSpan(bytes.Length-16),result);CryptographicOperations.ZeroMemory(key);return Encoding.UTF8.GetString(result);
    }
}
