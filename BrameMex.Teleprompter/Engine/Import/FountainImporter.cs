using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Fountain screenplays (fountain.io): scene headings and sections become headings,
/// character cues become speaker labels, parentheticals, action and transitions become
/// directions, notes stay notes and the boneyard becomes comments. Its *italic* and **bold** are
/// the markup's own; _underline_ becomes ++underline++.</summary>
internal static class FountainImporter
{
    static readonly Regex Scene = new(@"^(\.(?=[^.])|(INT|EXT|EST|INT\.?/EXT|I/E)[. ])", RegexOptions.IgnoreCase);

    public static string Read(string text, List<string> warnings)
    {
        text = Regex.Replace(text, @"/\*(.*?)\*/", m => "<!--" + m.Groups[1].Value.Replace("-->", "- ->") + "-->", RegexOptions.Singleline);
        text = Regex.Replace(text, @"\[\[(.*?)\]\]", "{{$1}}", RegexOptions.Singleline);
        text = Regex.Replace(text, @"(?<![\w\\])_(?=\S)(.+?)(?<=\S)_(?!\w)", "++$1++");
        var blocks = Regex.Split(text.Trim('\n'), @"\n[ \t]*\n").Select(b => b.Split('\n')).ToList();
        // A title page is key: value lines before the first blank line.
        // A key in capitals is a transition such as FADE IN: instead.
        if (blocks.Count > 0 && Regex.Match(blocks[0][0], @"^([A-Za-z][\w ]*):(\s|$)") is { Success: true } key
            && key.Groups[1].Value != key.Groups[1].Value.ToUpperInvariant())
        {
            blocks.RemoveAt(0);
            warnings.Add("The title page is left out.");
        }
        var output = new List<string>();
        foreach (var lines in blocks)
        {
            var first = lines[0].Trim();
            if (first.Length == 0) continue;
            if (first.StartsWith('#'))
            {
                int level = first.TakeWhile(c => c == '#').Count();
                output.Add(new string('#', Math.Min(level, 3)) + " " + first[level..].Trim());
            }
            else if (Regex.IsMatch(first, "^={3,}$")) continue;                        // a page break
            else if (first.StartsWith('=')) output.Add("<!-- " + first[1..].Trim() + " -->");  // a synopsis
            else if (string.Join("\n", lines).Trim() is var all && all.StartsWith("<!--") && all.EndsWith("-->")) output.Add(all);
            else if (Scene.IsMatch(first))
                output.Add("## " + Regex.Replace(first.TrimStart('.'), @"\s*#[^#]*#\s*$", ""));
            else if (lines.Length > 1 && !first.StartsWith('!') && IsCue(first))
            {
                var name = Regex.Replace(first.TrimStart('@').TrimEnd('^', ' '), @"\s*\(.*?\)", "").Trim().ToUpperInvariant();
                var said = lines.Skip(1).Select(l => l.Trim().TrimStart('~').Trim())
                    .Select(l => l.StartsWith('(') && l.EndsWith(')') ? "[" + l[1..^1] + "]" : l);
                output.Add(name + ": " + string.Join("\n", said));
            }
            else
            {
                // Action, transitions (CUT TO:, > FADE OUT) and centred text (> THE END <) are directions.
                output.Add(string.Join("\n", lines.Select(l => l.Trim()).Where(l => l.Length > 0)
                    .Select(l => "[" + l.TrimStart('!', '>').TrimEnd('<').Trim() + "]")));
            }
        }
        return string.Join("\n\n", output);
    }

    /// <summary>A character cue: in capitals (an extension in brackets may follow), or forced with @.</summary>
    static bool IsCue(string line) =>
        line.StartsWith('@') || (!line.EndsWith("TO:") && !line.StartsWith('>')
            && Regex.Replace(line, @"\(.*?\)", "") is var name && name.Any(char.IsLetter) && name == name.ToUpperInvariant());
}
