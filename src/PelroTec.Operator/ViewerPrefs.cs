/*
 * Serializes a viewer's hint and bitrate cap to JSON, alongside fixed codec and flag values.
 */
using System.Text.Json;

namespace PelroTec.Operator;

/// <summary>Viewer preference request.</summary>
internal sealed record ViewerPrefs(string Hint, int MaxKbps)
{
    /// <summary>
    /// Keys match the anonymous object's member names because no serializer options are passed.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        codec = "VP8",
        hint = Hint,
        maxKbps = MaxKbps,
        v3 = false,
        screenShare = false
    });
}
