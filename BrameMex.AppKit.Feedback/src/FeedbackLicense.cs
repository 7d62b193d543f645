using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The license a copy is carrying: the license file with its base64 <c>payload</c> text, and
/// what that payload says about who holds it.
/// </summary>
/// <remarks>
/// The file is sent verbatim. <see cref="Peek"/> only reads the payload to describe the license
/// to the user, and keeps the file it was given, never a re-serialisation of it.
/// </remarks>
public sealed record FeedbackLicense(JsonObject File, string Name, string Tier)
{
    /// <summary>The envelope field name. Read it from here so a rename stays one edit.</summary>
    public const string Field = "license";

    /// <summary>
    /// Whether a program may send this license with its reports.
    /// </summary>
    public static bool SendWithReports { get; set; } = true;

    /// <summary>A sentence for the preview, so the user knows what else is in the attachment.</summary>
    public string Describe() => "registered to " + Name + (Tier is { Length: > 0 } ? " (" + Tier + ")" : "");

    /// <summary>
    /// What the payload says, without trusting it. Null when the file will not read, which only
    /// costs the preview its sentence: the file itself still goes over in full.
    /// </summary>
    public static FeedbackLicense? Peek(JsonObject? file)
    {
        try
        {
            // A missing or non-string payload gives null, not an exception, so the preview still
            // renders.
            if (file?["payload"] is not JsonValue value || !value.TryGetValue<string>(out var text))
                return null;
            // Bad base64 raises FormatException and bad JSON raises JsonException; both are caught
            // below and turned into null.
            if (Convert.FromBase64String(text) is not { } bytes ||
                Encoding.UTF8.GetString(bytes) is not { } json ||
                JsonNode.Parse(json) is not JsonObject payload)
                return null;
            // A missing or non-string name or tier becomes empty, and Describe then leaves out the
            // bracketed tier.
            var name = payload["name"] is JsonValue n && n.TryGetValue<string>(out var s) ? s : "";
            var tier = payload["tier"] is JsonValue t && t.TryGetValue<string>(out var u) ? u : "";
            return new FeedbackLicense(file, name, tier);
        }
        catch (Exception error) when (error is FormatException or JsonException) { return null; }
    }
}
