/*
 * Turns HTML into prompter markup by walking the HtmlAgilityPack tree depth first and calling a
 * MarkupWriter. Block elements open and end blocks, headings and list items open prefixed blocks,
 * text nodes become styled runs, and author comments stay as markup comments. The text style
 * travels down the walk as an immutable Look recomputed for each element from its tag and style
 * attribute, so a child's styling never reaches its siblings. Elements that cannot carry over are
 * counted as warnings in the writer.
 */
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Web pages, clipboard HTML, e-book chapters and (through RtfPipe) rich text.</summary>
public static class HtmlImporter
{
    /// <summary>
    /// A fresh writer for each call keeps the text and warnings of one import out of the next.
    /// </summary>
    public static ImportResult FromHtml(string html, string title, string format)
    {
        var writer = new MarkupWriter();
        Write(html, writer);
        return writer.Result(title, format);
    }

    /// <summary>
    /// Write closes the last block with End but leaves Result to the caller, so callers within the
    /// assembly can write into a writer of their own.
    /// </summary>
    internal static void Write(string html, MarkupWriter w)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        // The list depth starts at -1, so an outer ul or ol raises it to 0 and its items get no
        // indent, while a list nested once gives "  - ".
        Walk(doc.DocumentNode, new Look(), -1, w);
        w.End();
    }

    static void Walk(HtmlNode node, Look look, int list, MarkupWriter w)
    {
        foreach (var n in node.ChildNodes)
        {
            if (n is HtmlCommentNode c)
            {
                // Doctype, conditional comments and the clipboard's fragment marks are not the author's.
                var text = Regex.Replace(c.Comment, @"^<!-*|-*>$", "").Trim();
                // The regex above strips the "<!-" dashes and the trailing "->", so the filter
                // tests the comment body. For example, "<!--StartFragment-->" becomes
                // "StartFragment" and is skipped.
                if (!c.Comment.StartsWith("<!--") || Regex.IsMatch(text, @"^(\[if|<!\[endif|StartFragment|EndFragment)", RegexOptions.IgnoreCase)) continue;
                w.Comment(text);
                continue;
            }
            if (n is HtmlTextNode t)
            {
                // Entities are decoded before the collapse, so a decoded non-breaking space is
                // folded into a single space along with other whitespace.
                w.Text(Regex.Replace(HtmlEntity.DeEntitize(t.Text), @"\s+", " "), look);
                continue;
            }
            var name = n.Name.ToLowerInvariant();
            // The inner look applies only to this element's children; the loop keeps passing the
            // parent's look to the siblings.
            var inner = Styled(n, name, look);
            switch (name)
            {
                // Walk is not called for these elements, so their children are dropped with them.
                case "script" or "style" or "head" or "title" or "noscript" or "template": break;
                case "br": w.LineBreak(); break;
                case "hr": w.SlideBreak(); break;
                case "img" or "svg" or "video" or "audio" or "iframe" or "object" or "canvas":
                    w.Warn("Pictures and media are left out"); break;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    // The digit in the tag name gives the level, and Heading clamps it, so h4 to
                    // h6 all come out as "### ".
                    w.Heading(name[1] - '0'); Walk(n, inner, list, w); w.End(); break;
                case "ul" or "ol": Walk(n, inner, list + 1, w); break;
                case "li": w.Item(list); Walk(n, inner, list, w); w.End(); break;
                case "table": w.Warn("Tables are read as plain paragraphs"); Walk(n, inner, list, w); break;
                // A space after each cell keeps neighbouring cells' words apart inside the block
                // the row opens.
                case "td" or "th": Walk(n, inner, list, w); w.Text(" ", look); break;
                // The writer's Block ignores a plain paragraph opened before any text, so a p or
                // div directly inside an li joins the item rather than splitting it.
                case "p" or "div" or "blockquote" or "pre" or "section" or "article" or "header" or "footer" or "tr"
                    or "dt" or "dd" or "figcaption" or "address" or "aside" or "main" or "nav" or "body":
                    w.Block(); Walk(n, inner, list, w); w.End(); break;
                // Inline and unknown elements such as span or a add no block, only the styling
                // carried in inner.
                default: Walk(n, inner, list, w); break;
            }
        }
    }

    /// <summary>The look inside an element, from its tag and its style attribute.</summary>
    static Look Styled(HtmlNode n, string name, Look look)
    {
        // Tag styles are applied first so that the style attribute, read next, can override them.
        look = name switch
        {
            "b" or "strong" => look with { Bold = true },
            "i" or "em" or "cite" or "dfn" or "var" => look with { Italic = true },
            "u" or "ins" => look with { Underline = true },
            "s" or "strike" or "del" => look with { Strike = true },
            "mark" => look with { Highlight = true },
            "code" or "kbd" or "samp" or "tt" => look with { Code = true },
            "font" => look with { Color = MarkupWriter.Colour(n.GetAttributeValue("color", null)) ?? look.Color },
            _ => look,
        };
        // Each rule is split at its first colon, so a value containing a colon stays whole; a rule
        // with no colon is skipped.
        foreach (var rule in n.GetAttributeValue("style", "").Split(';'))
        {
            var colon = rule.IndexOf(':');
            if (colon < 0) continue;
            var value = HtmlEntity.DeEntitize(rule[(colon + 1)..]).Trim().ToLowerInvariant();
            // Later rules overwrite earlier ones. A font-weight of "normal" or 400 clears Bold
            // even inside a b tag, and a background counts as a highlight only when its first
            // colour token is not white, black or grey.
            look = rule[..colon].Trim().ToLowerInvariant() switch
            {
                // Google Docs wraps the whole paste in <b style="font-weight:normal">, so "normal" counts too.
                "font-weight" => look with { Bold = value is "bold" or "bolder" || (int.TryParse(value, out var weight) && weight >= 600) },
                "font-style" => look with { Italic = value is "italic" or "oblique" },
                "text-decoration" or "text-decoration-line" => look with { Underline = value.Contains("underline"), Strike = value.Contains("line-through") },
                "color" => look with { Color = MarkupWriter.Colour(value) },
                "background" or "background-color" => look with { Highlight = MarkupWriter.Colour(Regex.Match(value, @"rgba?\([^)]*\)|#\w+|^\w+").Value) != null },
                _ => look,
            };
        }
        return look;
    }
}
