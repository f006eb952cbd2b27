/*
 * Shared JSON options: web defaults, case-insensitive property matching, and null properties
 * skipped when writing.
 */
namespace FT710Remote.Protocol;

public static class ProtocolJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
