using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Word (.docx), OpenDocument (.odt) and PowerPoint (.pptx): zip files of XML parts.</summary>
internal static class OfficeImporter
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main",
        A = "http://schemas.openxmlformats.org/drawingml/2006/main",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        Rel = "http://schemas.openxmlformats.org/package/2006/relationships",
        Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0",
        Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0",
        Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0",
        Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0",
        Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0",
        Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";

    /// <summary>
    /// A missing part gives null rather than an error. Whitespace is kept so that spaces at the
    /// edges of text runs survive.
    /// </summary>
    static XDocument? Part(ZipArchive zip, string name)
    {
        using var stream = zip.GetEntry(name)?.Open();
        return stream == null ? null : XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Attributes are read in the Word namespace; the default name is "val".
    /// </summary>
    static string? Val(XElement? e, string attribute = "val") => (string?)e?.Attribute(W + attribute);

    // ---- Word ----

    public static void Docx(string path, MarkupWriter w)
    {
        using var zip = ZipFile.OpenRead(path);
        // Only the document body is required. Missing styles or comments leave empty tables.
        var body = Part(zip, "word/document.xml")?.Root?.Element(W + "body") ?? throw new InvalidDataException("no document body was found");
        // On a duplicate style id the first one wins, and ToDictionary does not throw.
        var styles = (Part(zip, "word/styles.xml")?.Descendants(W + "style") ?? [])
            .Where(s => Val(s, "styleId") != null).GroupBy(s => Val(s, "styleId")!).ToDictionary(g => g.Key, g => g.First());
        // Comments without an id share the key "". A comment's text is its w:t values joined with
        // spaces.
        var comments = (Part(zip, "word/comments.xml")?.Descendants(W + "comment") ?? [])
            .GroupBy(c => Val(c, "id") ?? "").ToDictionary(g => g.Key, g => string.Join(" ", g.First().Descendants(W + "t").Select(t => t.Value)));

        // Outline levels 9 and above, or unparsable ones, give no heading.
        int? Outline(XElement? pPr) => Val(pPr?.Element(W + "outlineLvl")) is { } v && int.TryParse(v, out var n) && n < 9 ? n : null;
        // A style's own outline level comes first. Then its name: "heading N" gives N-1 and
        // "Title" gives 0. Then its basedOn chain. The depth cap ends basedOn cycles; a one-digit
        // pattern means "heading 10" does not match.
        int? StyleLevel(string? id, int depth)
        {
            if (id == null || depth > 9 || !styles.TryGetValue(id, out var style)) return null;
            var name = Val(style.Element(W + "name")) ?? "";
            var heading = Regex.Match(name, @"^heading (\d)$", RegexOptions.IgnoreCase);
            return Outline(style.Element(W + "pPr")) ?? (heading.Success ? int.Parse(heading.Groups[1].Value) - 1
                : name.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 0 : StyleLevel(Val(style.Element(W + "basedOn")), depth + 1));
        }

        // Only these wrappers are walked into. Anything else is passed over, including w:del and
        // w:moveFrom, so deleted or moved-away text is not read.
        void Inline(XElement parent)
        {
            foreach (var e in parent.Elements())
            {
                if (e.Name == W + "r") Run(e);
                else if (e.Name.LocalName is "hyperlink" or "ins" or "moveTo" or "smartTag" or "sdt" or "sdtContent" or "fldSimple" or "customXml") Inline(e);
            }
        }
        void Run(XElement r)
        {
            var rPr = r.Element(W + "rPr");
            // The character style's run properties are applied first; the run's own properties
            // then override them.
            var look = WordLook(WordLook(new Look(), styles.GetValueOrDefault(Val(rPr?.Element(W + "rStyle")) ?? "")?.Element(W + "rPr")), rPr);
            foreach (var e in r.Elements())
                switch (e.Name.LocalName)
                {
                    case "t": w.Text(e.Value, look); break;
                    case "tab": w.Text(" ", look); break;
                    case "br" or "cr": w.LineBreak(); break;
                    // An unknown comment id gives an empty comment.
                    case "commentReference": w.Comment(comments.GetValueOrDefault(Val(e, "id") ?? "") ?? ""); break;
                    case "drawing" or "pict" or "object": w.Warn("Pictures are left out"); break;
                    case "footnoteReference" or "endnoteReference": w.Warn("Footnotes are left out"); break;
                }
        }
        void Block(XElement e)
        {
            if (e.Name == W + "p")
            {
                var pPr = e.Element(W + "pPr");
                // A paragraph's own outline level beats its style. Level 0 becomes heading 1. A
                // heading wins over numbering, and a missing or unparsable ilvl gives item level
                // 0.
                if ((Outline(pPr) ?? StyleLevel(Val(pPr?.Element(W + "pStyle")), 0)) is { } level) w.Heading(level + 1);
                else if (pPr?.Element(W + "numPr") is { } num) w.Item(int.TryParse(Val(num.Element(W + "ilvl")), out var l) ? l : 0);
                else w.Block();
                Inline(e);
                w.End();
            }
            else if (e.Name == W + "tbl")
            {
                w.Warn("Tables are read as plain paragraphs");
                // Every paragraph in the table, nested tables included, is read once in document
                // order.
                foreach (var p in e.Descendants(W + "p")) Block(p);
            }
            else if (e.Name == W + "sdt") foreach (var inner in e.Element(W + "sdtContent")?.Elements() ?? []) Block(inner);
        }
        // Body elements that are not paragraphs, tables or sdt (sectPr, for example) produce
        // nothing.
        foreach (var e in body.Elements()) Block(e);
    }

    static Look WordLook(Look look, XElement? rPr)
    {
        if (rPr == null) return look;
        // Present without a val means on, so <w:b/> is bold. "0", "false" or "none" means off.
        // Absent gives null, which keeps the inherited value.
        bool? On(string name) => rPr.Element(W + name) is { } e ? Val(e) is not ("0" or "false" or "none") : null;
        // A highlight or shading counts only when Colour accepts its colour.
        bool? Marked(string name, string attribute) => rPr.Element(W + name) is { } e ? MarkupWriter.Colour(Val(e, attribute)) != null : null;
        return look with
        {
            Bold = On("b") ?? look.Bold,
            Italic = On("i") ?? look.Italic,
            Underline = On("u") ?? look.Underline,
            Strike = On("strike") ?? On("dstrike") ?? look.Strike,
            Highlight = Marked("highlight", "val") ?? Marked("shd", "fill") ?? look.Highlight,
            Color = rPr.Element(W + "color") is { } c ? MarkupWriter.Colour(Val(c)) : look.Color,
        };
    }

    // ---- OpenDocument ----

    public static void Odt(string path, MarkupWriter w)
    {
        using var zip = ZipFile.OpenRead(path);
        var content = Part(zip, "content.xml");
        var body = content?.Root?.Element(Office + "body")?.Element(Office + "text") ?? throw new InvalidDataException("no text body was found");
        // Automatic styles in content.xml come first, so on a duplicate name they beat those in
        // styles.xml.
        var styles = content.Descendants(Style + "style").Concat(Part(zip, "styles.xml")?.Descendants(Style + "style") ?? [])
            .GroupBy(s => (string?)s.Attribute(Style + "name") ?? "").ToDictionary(g => g.Key, g => g.First());

        // The parent style is applied first and the style's own text properties override it. The
        // depth cap ends parent cycles; an unknown or null name leaves the look as it is.
        Look Styled(Look look, string? name, int depth = 0)
        {
            if (name == null || depth > 9 || !styles.TryGetValue(name, out var style)) return look;
            look = Styled(look, (string?)style.Attribute(Style + "parent-style-name"), depth + 1);
            if (style.Element(Style + "text-properties") is not { } p) return look;
            string? Get(XNamespace ns, string attribute) => (string?)p.Attribute(ns + attribute);
            return look with
            {
                Bold = Get(Fo, "font-weight") is { } weight ? weight == "bold" || (int.TryParse(weight, out var n) && n >= 600) : look.Bold,
                Italic = Get(Fo, "font-style") is { } italic ? italic is "italic" or "oblique" : look.Italic,
                Underline = Get(Style, "text-underline-style") is { } under ? under != "none" : look.Underline,
                Strike = Get(Style, "text-line-through-style") is { } strike ? strike != "none" : look.Strike,
                Highlight = Get(Fo, "background-color") is { } back ? MarkupWriter.Colour(back) != null : look.Highlight,
                Color = Get(Fo, "color") is { } color ? MarkupWriter.Colour(color) : look.Color,
            };
        }
        void Inline(XElement parent, Look look)
        {
            foreach (var node in parent.Nodes())
            {
                // Text whitespace collapses here, so runs of spaces come only from text:s.
                if (node is XText t) { w.Text(Regex.Replace(t.Value, @"\s+", " "), look); continue; }
                if (node is not XElement e) continue;
                // text:s stands for c spaces, 1 by default: text:c="3" gives three.
                if (e.Name == Text + "s") w.Text(new string(' ', (int?)e.Attribute(Text + "c") ?? 1), look);
                else if (e.Name == Text + "tab") w.Text(" ", look);
                else if (e.Name == Text + "line-break") w.LineBreak();
                else if (e.Name == Office + "annotation") w.Comment(string.Join(" ", e.Elements(Text + "p").Select(p => p.Value)));
                else if (e.Name == Text + "note") w.Warn("Footnotes are left out");
                else if (e.Name == Draw + "frame") w.Warn("Pictures are left out");
                else Inline(e, Styled(look, (string?)e.Attribute(Text + "style-name")));
            }
        }
        void Block(XElement e, int list)
        {
            var name = e.Name.LocalName;
            // Headings start from a plain look; a missing outline-level gives heading 1.
            if (e.Name == Text + "h") { w.Heading((int?)e.Attribute(Text + "outline-level") ?? 1); Inline(e, new Look()); w.End(); }
            else if (e.Name == Text + "p")
            {
                if (list >= 0) w.Item(list); else w.Block();
                Inline(e, Styled(new Look(), (string?)e.Attribute(Text + "style-name")));
                w.End();
            }
            else if (e.Name == Text + "list") foreach (var item in e.Elements()) foreach (var inner in item.Elements()) Block(inner, list + 1);
            else if (e.Name == Table + "table")
            {
                w.Warn("Tables are read as plain paragraphs");
                // Table paragraphs become plain blocks even inside a list.
                foreach (var p in e.Descendants(Text + "p")) Block(p, -1);
            }
            else if (name is "section" or "soft-page-break" or "list-header") foreach (var inner in e.Elements()) Block(inner, list);
        }
        foreach (var e in body.Elements()) Block(e, -1);
    }

    // ---- PowerPoint ----

    public static void Pptx(string path, MarkupWriter w)
    {
        using var zip = ZipFile.OpenRead(path);
        const string presentation = "ppt/presentation.xml";
        // Slide order comes from the sldId list in presentation.xml, not from the zip entries.
        var slides = Part(zip, presentation)?.Descendants().Where(e => e.Name.LocalName == "sldId")
            ?? throw new InvalidDataException("no list of slides was found");
        var rels = Relations(zip, presentation);
        foreach (var id in slides)
        {
            var slide = rels.GetValueOrDefault((string?)id.Attribute(R + "id") ?? "");
            // A slide whose relation or part is missing is skipped without a slide break.
            if (slide == null || Part(zip, slide) is not { } xml) continue;
            // Every slide opens with a slide break, the first one included.
            w.SlideBreak();
            if (xml.Descendants(A + "tbl").Any()) w.Warn("Tables are read as plain paragraphs");
            if (xml.Descendants().Any(e => e.Name.LocalName == "pic")) w.Warn("Pictures are left out");
            Shapes(xml, w, title: true, prefix: "");
            // The speaker notes are notes for the presenter, so they become NOTE lines.
            if (Relations(zip, slide).GetValueOrDefault("notesSlide") is { } notesPart && Part(zip, notesPart) is { } notes)
                Shapes(notes, w, title: false, prefix: "> ");
        }
    }

    static void Shapes(XDocument xml, MarkupWriter w, bool title, string prefix)
    {
        foreach (var body in xml.Descendants().Where(e => e.Name.LocalName == "txBody"))
        {
            // The placeholder type comes from the first ph under the shape that holds the text
            // body. A shape without one gives null.
            var type = (string?)body.Parent?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ph")?.Attribute("type");
            // Notes pages also hold the slide's picture and its number; only their body is the notes.
            if (!title && type != "body") continue;
            // This reads as title && (type is "title" or "ctrTitle"): on a slide, only title
            // placeholders become headings.
            bool isTitle = title && type is "title" or "ctrTitle";
            foreach (var p in body.Elements(A + "p"))
            {
                // Every a:p, even an empty one, becomes its own heading or block. Notes get the ">
                // " prefix.
                if (isTitle) w.Heading(1); else w.Block(prefix);
                foreach (var e in p.Elements())
                {
                    if (e.Name == A + "br") w.LineBreak();
                    else if (e.Name == A + "r" || e.Name == A + "fld") w.Text((string?)e.Element(A + "t") ?? "", SlideLook(e.Element(A + "rPr")));
                }
                w.End();
            }
        }
    }

    /// <summary>
    /// No rPr means a plain look. Only srgbClr values are read for highlight and colour; other
    /// colour kinds pass null to Colour.
    /// </summary>
    static Look SlideLook(XElement? rPr) => rPr == null ? new Look() : new Look(
        Bold: (string?)rPr.Attribute("b") is "1" or "true",
        Italic: (string?)rPr.Attribute("i") is "1" or "true",
        Underline: (string?)rPr.Attribute("u") is { } u && u != "none",
        Strike: (string?)rPr.Attribute("strike") is { } s && s != "noStrike",
        Highlight: MarkupWriter.Colour((string?)rPr.Element(A + "highlight")?.Element(A + "srgbClr")?.Attribute("val")) != null,
        Color: MarkupWriter.Colour((string?)rPr.Element(A + "solidFill")?.Element(A + "srgbClr")?.Attribute("val")));

    /// <summary>A part's relations: the id (and the type's last word) to the full name of the target part.</summary>
    static Dictionary<string, string> Relations(ZipArchive zip, string part)
    {
        // "ppt/presentation.xml" gives "ppt/_rels/presentation.xml.rels".
        var relsName = Path.GetDirectoryName(part)!.Replace('\\', '/') + "/_rels/" + Path.GetFileName(part) + ".rels";
        var result = new Dictionary<string, string>();
        foreach (var r in Part(zip, relsName)?.Descendants(Rel + "Relationship") ?? [])
        {
            // Targets resolve against the part. From "ppt/slides/slide1.xml",
            // "../notesSlides/notesSlide1.xml" gives "ppt/notesSlides/notesSlide1.xml". The host
            // only gives Uri a base to resolve from.
            var target = new Uri(new Uri("http://part/" + part), (string?)r.Attribute("Target") ?? "").AbsolutePath;
            target = Uri.UnescapeDataString(target.TrimStart('/'));
            result[(string?)r.Attribute("Id") ?? ""] = target;
            // Each target is also keyed by the last word of its type, so ".../notesSlide" gives
            // "notesSlide". A later relation of the same type overwrites an earlier one. Ids and
            // type words share one dictionary.
            result[((string?)r.Attribute("Type") ?? "").Split('/')[^1]] = target;
        }
        return result;
    }
}
