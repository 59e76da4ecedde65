/*
 * A plain IAppStorage for the example: settings.json and state.json in one folder, unencrypted.
 * With phone set it plays the phone side of sync, keeping a backup of each chat that sync replaces.
 */
using ChatAIBox.Core;

namespace ChatAIBox.Example;

public sealed class FileStorage(string root, bool phone = false) : IAppStorage
{
    public bool IsPhone => phone;
    public async Task<Settings?> ReadSettingsAsync() => await ReadAsync<Settings>("settings.json");
    public Task SaveSettingsAsync(Settings value) => WriteAsync("settings.json", value);
    public async Task<AppState?> ReadStateAsync() => await ReadAsync<AppState>("state.json");
    public Task SaveStateAsync(AppState state) => WriteAsync("state.json", state);
    public Func<AppState, Task>? ReplacementBackup => state => WriteAsync($"replaced-{DateTime.UtcNow.Ticks}.json", state);

    async Task<T?> ReadAsync<T>(string name) where T : class
        => File.Exists(Path.Combine(root, name)) ? Json.Read<T>(await File.ReadAllTextAsync(Path.Combine(root, name))) : null;
    async Task WriteAsync<T>(string name, T value)
    {
        Directory.CreateDirectory(root);
        await File.WriteAllTextAsync(Path.Combine(root, name + ".tmp"), Json.Write(value));
        File.Move(Path.Combine(root, name + ".tmp"), Path.Combine(root, name), true);
    }
}
