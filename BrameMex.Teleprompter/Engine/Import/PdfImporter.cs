/*
 * Reads a PDF into markup in two passes. The first groups each page's words into lines, top to
 * bottom and left to right, by comparing baselines. The second takes the commonest rounded type
 * size as body text and writes each line to the MarkupWriter as a heading, the start of a new
 * paragraph, or the continuation of the current one.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>PDF through PdfPig. A PDF only places words on pages, so lines are rebuilt from the
/// baselines, paragraphs from the gaps between lines and headings from the type size.</summary>
internal static class PdfImporter
{
    /// <summary>
    /// Baseline comes from the line's first word, Size grows to the largest letter seen in the
    /// line, and PageStart marks the first line of each page.
    /// </summary>
    sealed class Line { public readonly List<Word> Words = []; public double Baseline, Size; public bool PageStart; }

    public static void Read(string path, MarkupWriter w)
    {
        using var pdf = PdfDocument.Open(path);
        var lines = new List<Line>();
        foreach (var page in pdf.GetPages())
        {
            if (page.GetImages().Any()) w.Warn("Pictures are left out");
            Line? line = null;
            // Rounding the baseline for the sort lets words that sit a fraction apart still sort
            // left to right within their line.
            foreach (var word in page.GetWords().OrderByDescending(x => Math.Round(x.Letters[0].StartBaseLine.Y)).ThenBy(x => x.BoundingBox.Left))
            {
                double y = word.Letters[0].StartBaseLine.Y, size = word.Letters.Max(l => l.PointSize);
                // A word joins the current line when its baseline is within half the larger size.
                // With 12pt words, a baseline of 697 against 700 stays on the line, and 686 starts
                // a new one.
                if (line == null || Math.Abs(line.Baseline - y) > Math.Max(line.Size, size) / 2)
                    lines.Add(line = new Line { Baseline = y, PageStart = line == null });
                line.Words.Add(word);
                line.Size = Math.Max(line.Size, size);
            }
        }
        // The empty case throws here, before MaxBy below would have no group to pick.
        if (lines.Count == 0) throw new InvalidDataException("it holds no text, only pictures of pages perhaps");

        // The size most of the words have is the body text; larger lines are headings.
        double body = lines.SelectMany(l => l.Words.Select(_ => Math.Round(l.Size))).GroupBy(s => s).MaxBy(g => g.Count())!.Key;
        Line? previous = null;
        foreach (var line in lines)
        {
            // With a body size of 10, a line of 18 is level 1, 14.5 is level 2, 12 is level 3 and
            // 11.9 is body text.
            int level = line.Size >= body * 1.8 ? 1 : line.Size >= body * 1.45 ? 2 : line.Size >= body * 1.2 ? 3 : 0;
            // A paragraph also starts after a heading-sized line, or when the baseline step is
            // more than 1.6 times the larger size. For 12pt lines, a step of 20 exceeds 19.2 and
            // starts one.
            bool gap = previous == null || line.PageStart || previous.Size >= body * 1.2
                       || previous.Baseline - line.Baseline > Math.Max(previous.Size, line.Size) * 1.6;
            if (level > 0) w.Heading(level);
            else if (gap) w.Block();
            foreach (var word in line.Words)
            {
                var letter = word.Letters[0];
                w.Text(word.Text + " ", level > 0 ? new Look() : new Look(
                    Bold: letter.FontDetails?.IsBold == true || letter.FontName?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true,
                    Italic: letter.FontDetails?.IsItalic == true || letter.FontName?.Contains("Italic", StringComparison.OrdinalIgnoreCase) == true
                            || letter.FontName?.Contains("Oblique", StringComparison.OrdinalIgnoreCase) == true));
            }
            // Only heading lines are ended here, so consecutive body lines keep running into one
            // block until a gap opens a new one.
            if (level > 0) w.End();
            previous = line;
        }
        w.Warn("A PDF has no paragraphs or headings as such: they were rebuilt from the layout");
    }
}
