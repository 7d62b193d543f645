using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The JSON options one report uses, so a report is written the same way whatever builds it.
/// </summary>
public static class FeedbackJson
{
    /// <summary>Camel-case property names, omitted nulls, relaxed escaping so a path reads as written.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>The same options, indented, for a file someone is meant to read.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    /// <summary>The bytes of a report as it is submitted.</summary>
    public static byte[] SubmitBody(FeedbackReport report) =>
        JsonSerializer.SerializeToUtf8Bytes(report, Options);

    /// <summary>
    /// What the user sees before sending. Identical to what is sent, except a picture's data and
    /// the license file are summarised rather than shown in full.
    /// </summary>
    public static string Preview(FeedbackReport report)
    {
        // The preview starts from the very node the submit options produce, so every field besides
        // the two summarised ones matches what goes over.
        var node = JsonSerializer.SerializeToNode(report, Options)!.AsObject();

        if (node["attachments"] is JsonArray attachments)
        {
            for (var i = 0; i < attachments.Count; i++)
            {
                // Matched by position; the index guard skips any array entry that has no report
                // attachment behind it.
                if (attachments[i] is JsonObject json && i < report.Attachments.Count)
                    json["dataBase64"] = $"({report.Attachments[i].ByteCount:N0} bytes of {report.Attachments[i].ContentType}, sent in full)";
            }
        }

        // ContainsKey matters because nulls are omitted, so a report without a license shows no
        // license line at all.
        if (report.License is { } license && node.ContainsKey(FeedbackLicense.Field))
        {
            // When the payload will not read, the preview falls back to a generic phrase rather
            // than failing.
            var who = FeedbackLicense.Peek(license)?.Describe() ?? "this copy's license";
            node[FeedbackLicense.Field] =
                $"(the license file, {who}, {license.ToJsonString().Length:N0} bytes, sent in full " +
                "so BrameMex can see a registered or supporter copy)";
        }

        return node.ToJsonString(Indented);
    }
}
