/*
 * Keeps tokens per scope in an in-memory dictionary and, when the caller asks to remember them,
 * also encrypts them through the token store into one file per scope under a base directory. Load
 * tries memory first, then reads and decrypts the file and caches the result; any read or decrypt
 * failure deletes the file and yields null. Delete leaves a null entry behind, so later loads skip
 * the cache and go to disk. Dictionary access is locked; file access is not.
 */
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth;

/// <summary>
/// 账号 + 设备令牌持久化。scope 由调用方传入（"device"、"account-{serverUrl}-{username}" 等）。
/// 解密失败时不抛出 —— 让上层把用户回到登录界面。
/// </summary>
public sealed class TokenPersistence
{
    private readonly ITokenStore _store;
    private readonly string _baseDir;
    private readonly Dictionary<string, string> _memory =
        new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public TokenPersistence(ITokenStore store, string? baseDir = null)
    {
        _store = store;
        _baseDir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyriVan");
        // Created up front so that later writes find the folder.
        Directory.CreateDirectory(_baseDir);
    }

    public void Save(string scope, string token, bool rememberMe)
    {
        lock (_lock)
        {
            _memory[scope] = token;
        }

        // Without rememberMe the token lives only in this instance's memory.
        if (!rememberMe) return;
        try
        {
            var plaintext = System.Text.Encoding.UTF8.GetBytes(token);
            var ciphertext = _store.Protect(plaintext, scope);
            File.WriteAllBytes(PathFor(scope), ciphertext);
        }
        catch
        {
            // 静默失败
        }
    }

    public string? Load(string scope)
    {
        lock (_lock)
        {
            // Null or empty entries, such as those left by Delete, fall through to the file.
            if (_memory.TryGetValue(scope, out var t) && !string.IsNullOrEmpty(t))
                return t;
        }

        var path = PathFor(scope);
        if (!File.Exists(path)) return null;
        try
        {
            var ciphertext = File.ReadAllBytes(path);
            var plaintext = _store.Unprotect(ciphertext, scope);
            var str = System.Text.Encoding.UTF8.GetString(plaintext);
            lock (_lock)
            {
                _memory[scope] = str;
            }
            return str;
        }
        catch
        {
            // 文件损坏或被篡改 —— 只能放弃
            try { File.Delete(path); } catch { /* ignore */ }
            return null;
        }
    }

    public bool Has(string scope) => Load(scope) != null;

    public void Delete(string scope)
    {
        lock (_lock)
        {
            _memory[scope] = null!;
        }
        try
        {
            var path = PathFor(scope);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* ignore */ }
    }

    private string PathFor(string scope)
    {
        // 仅字母数字 + -_ 才用作文件名
        var safe = new string(scope.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        if (string.IsNullOrEmpty(safe)) safe = "default";
        return Path.Combine(_baseDir, safe + ".dat");
    }
}
