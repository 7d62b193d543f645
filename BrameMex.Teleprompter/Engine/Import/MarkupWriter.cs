using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>How a piece of imported text looks; Color is "#RRGGBB" or null.</summary>
internal readonly record struct Look(bool Bold = false, bool Italic = false, bool Underline = false, bool Strike = false,
                                     bool Highlight = false, bool Code = false, string? Color = null);

/// <summary>Builds the prompter markup from the blocks and styled runs the importers read, and
/// counts what could not carry over.</summary>
internal sealed class MarkupWriter
{
    readonly StringBuilder done = new(), block = new(), run = new();
    readonly Dictionary<string, int> warned = new();
    Look look;
    string prefix = "";

    /// <summary>Ends the block in hand and starts one with this prefix ("# ", "  - ", "> "…). A
    /// plain paragraph opened in a block that has no text yet joins it, as in &lt;li&gt;&lt;p&gt;.</summary>
    public void Block(string prefix = "")
    {
        if (prefix.Length == 0 && block.ToString().Trim().Length == 0 && run.ToString().Trim().Length == 0) return;
        End();
        this.prefix = prefix;
    }
    public void Heading(int level) => Block(new string('#', Math.Clamp(level, 1, 3)) + " ");
    public void Item(int level) => Block(new string(' ', 2 * Math.Max(level, 0)) + "- ");
    public void SlideBreak() { End(); if (done.Length > 0) done.Append("---\n\n"); }
    public void LineBreak() { FlushRun(); block.Append('\n'); }
    public void Warn(string what) => warned[what] = warned.GetValueOrDefault(what) + 1;

    public void Text(string text, Look look)
    {
        if (look != this.look) FlushRun();
        this.look = look;
        run.Append(text);
    }

    public void Comment(string text)
    {
        text = Regex.Replace(text, @"\s+", " ").Replace("-->", "- ->").Trim();
        if (text.Length == 0) return;
        FlushRun();
        block.Append(block.Length > 0 ? " <!-- " : "<!-- ").Append(text).Append(" -->");
    }

    public ImportResult Result(string title, string format)
    {
        End();
        var markup = done.ToString();
        while (markup.EndsWith("---\n\n")) markup = markup[..^5];
        markup = markup.TrimEnd('\n');
        return new ImportResult(markup.Length > 0 ? markup + "\n" : "", title, format,
            warned.Select(w => w.Value > 1 ? $"{w.Key} ({w.Value} times)." : w.Key + ".").ToArray());
    }

    /// <summary>Ends the block in hand.</summary>
    public void End()
    {
        FlushRun();
        // Spaces are collapsed as a page shows them; a heading stays on one line.
        var text = Regex.Replace(block.ToString(), @"[ \t\u00A0]+", " ");
        text = Regex.Replace(text, @" ?\n ?", "\n").Trim();
        if (prefix.StartsWith('#')) text = text.Replace('\n', ' ');
        else if (prefix == "> ") text = text.Replace("\n", "\n> ");
        // A paragraph of plain text starting with # would otherwise become a heading.
        else if (prefix.Length == 0 && text.StartsWith('#')) text = "\\" + text;
        if (text.Length > 0) done.Append(prefix).Append(text).Append("\n\n");
        block.Clear();
        prefix = "";
    }

    void FlushRun()
    {
        var text = Regex.Replace(run.ToString(), @"[\\*`]|([~=+])(?=\1)", @"\$0");
        run.Clear();
        var core = text.Trim();
        if (core.Length == 0 || look == default) { block.Append(text); return; }
        // The marks go round the words only, so the spaces either side stay outside them.
        string open = (look.Color != null ? "{" + look.Color + "}" : "") + (look.Highlight ? "==" : "") + (look.Strike ? "~~" : "")
                    + (look.Underline ? "++" : "") + (look.Bold ? "**" : "") + (look.Italic ? "*" : "") + (look.Code ? "`" : "");
        string close = (look.Code ? "`" : "") + (look.Italic ? "*" : "") + (look.Bold ? "**" : "") + (look.Underline ? "++" : "")
                     + (look.Strike ? "~~" : "") + (look.Highlight ? "==" : "") + (look.Color != null ? "{/}" : "");
        block.Append(text[..(text.Length - text.TrimStart().Length)]).Append(open).Append(core).Append(close)
             .Append(text[text.TrimEnd().Length..]);
    }

    /// <summary>A colour as "#RRGGBB" from "#F80", "FF8800", "rgb(…)" or a name; greys, black and
    /// white give null, since those are the prompter's own text and background.</summary>
    public static string? Colour(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        System.Drawing.Color c;
        var rgb = Regex.Match(value, @"^rgba?\(\s*(\d+)[,\s]+(\d+)[,\s]+(\d+)");
        if (rgb.Success)
            c = System.Drawing.Color.FromArgb(255, Math.Min(255, int.Parse(rgb.Groups[1].Value)),
                Math.Min(255, int.Parse(rgb.Groups[2].Value)), Math.Min(255, int.Parse(rgb.Groups[3].Value)));
        else if (Regex.IsMatch(value, "^#?([0-9a-fA-F]{3}){1,2}$"))
        {
            var hex = value.TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));
            c = System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(Convert.ToInt32(hex, 16)));
        }
        else if ((c = System.Drawing.Color.FromName(value)).IsKnownColor == false || c.A == 0) return null;
        int max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B));
        return max - min < 40 ? null : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
