/*
 * Shared serializer settings. Web defaults give camelCase names and case-insensitive reading, and
 * null properties are left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ChatAIBox.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// A literal null document throws instead of returning null.
    /// </summary>
    public static T Read<T>(string value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidDataException("数据格式无效");
}
