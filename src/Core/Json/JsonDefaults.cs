using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoneCamPro.Core.Json;

/// <summary>Opciones JSON compartidas por los ajustes, los perfiles y los mensajes del motor.</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
