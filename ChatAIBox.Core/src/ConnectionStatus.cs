/*
 * Connection state as two flags plus an error message that defaults to empty.
 */
namespace ChatAIBox.Core;
public sealed record ConnectionStatus(bool Connected, bool PhoneOnline, string Error = "");
