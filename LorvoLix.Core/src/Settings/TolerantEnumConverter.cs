/*
 * Lets System.Text.Json handle enums leniently: the factory claims every enum type and builds a
 * TolerantEnumConverter<T> for it by reflection. Reading accepts a member name in any case or an
 * integer. An unknown name, an undefined number or any other token kind becomes default(T), the
 * zero value. Writing emits the value's first declared name: where members alias one another,
 * ToString may give any of them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Settings;

/// <summary>
/// Reads enum settings by name or number, and reads a member it does not know as the
/// enum's default rather than failing the whole settings file.
/// </summary>
public sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String &&
            Enum.TryParse<T>(reader.GetString(), ignoreCase: true, out var named))
            return named;
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var value))
        {
            // An unlisted member value reads as the default.
            var asEnum = (T)Enum.ToObject(typeof(T), value);
            // For example, 99 in an enum with no member of value 99 reads as default instead of as
            // an undefined value.
            return Enum.IsDefined(asEnum) ? asEnum : default;
        }
        return default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(DeclaredName(value));

    /// <summary>The first name declared for <paramref name="value"/>, else its ToString text.</summary>
    public static string DeclaredName(T value) =>
        DeclaredNames.TryGetValue(value, out var name) ? name : value.ToString();

    /// <summary>Each value's first declared name; fields come back in the order they are declared.</summary>
    static readonly Dictionary<T, string> DeclaredNames = typeof(T)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .GroupBy(field => (T)field.GetValue(null)!)
        .ToDictionary(group => group.Key, group => group.First().Name);
}

public sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert))!;
}
