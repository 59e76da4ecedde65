/*
 * Example of the core: sends one message to a provider and prints the stored reply.
 * Usage: ChatAIBox.Example DATA_FOLDER BASE_URL "message"   (BASE_URL e.g. http://127.0.0.1:5111/v1)
 * The API key comes from CHATAIBOX_API_KEY, else "example-key" (the stub model server takes any).
 */
using ChatAIBox.Core;
using ChatAIBox.Example;

await using var engine = await ChatEngine.CreateAsync(new FileStorage(args[0]));
await engine.SaveSettingsAsync(engine.Settings with
{
    Providers = [new Provider { Id = "example", Name = "Example", BaseUrl = args[1], ApiKey = Environment.GetEnvironmentVariable("CHATAIBOX_API_KEY") ?? "example-key", Models = ["example-model"], ContextWindow = 65536, MaxOutputTokens = 4096 }],
    ActiveProviderId = "example", Model = "example-model"
});
var chatId = await engine.SendAsync(null, args[2], []);
while (engine.Jobs[chatId].Busy) await Task.Delay(50);
if (engine.Jobs[chatId].Error.Length > 0) { Console.Error.WriteLine(engine.Jobs[chatId].Error); return 1; }
Console.WriteLine(engine.Store.Messages(chatId).Last().Content);
return 0;
