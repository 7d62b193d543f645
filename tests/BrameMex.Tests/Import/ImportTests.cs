/*
 * Checks that each importer turns a document into the app's markup, a title, a format line and
 * warnings. Inputs are built on the fly in a temp folder that Dispose removes: plain files through
 * Save, zip packages through Zip, and PDFs through PdfPig's builder. Most inputs go through
 * ScriptImporter.Import, where the file extension names the format, as the .xyz case shows. HTML
 * goes straight to HtmlImporter. Expected strings pin exact output, so blank lines, escapes and
 * two-space indents all count.
 */
using System.IO.Compression;
using System.Text;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace BrameMex.Tests.Import;

public class ImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("bmx-import").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    string Save(string name, string text) => Save(name, Encoding.UTF8.GetBytes(text));
    string Save(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }

    /// <summary>
    /// Each (part, xml) pair becomes one zip entry. The archive is disposed as the method returns,
    /// so it is complete before the caller imports it.
    /// </summary>
    string Zip(string name, params (string Part, string Xml)[] parts)
    {
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (part, xml) in parts)
            using (var writer = new StreamWriter(zip.CreateEntry(part).Open())) writer.Write(xml);
        return path;
    }

    /// <summary>
    /// Every file import uses default ImportOptions.
    /// </summary>
    static ImportResult Import(string path) => ScriptImporter.Import(path, new ImportOptions());

    [Fact]
    public void Html_keeps_headings_looks_lists_comments_and_breaks()
    {
        var r = HtmlImporter.FromHtml(
            "<html><head><title>T</title><style>p{}</style></head><body><h1>Intro</h1><!-- cut here -->" +
            "<p>Say <b>this</b> and <em>that</em>, <u>under</u> <s>gone</s> <mark>lit</mark> <span style='color:#f00'>red</span> " +
            "<span style='color:black'>plain</span> 2*3 C++</p><b style='font-weight:normal'>not bold</b>" +
            "<ul><li><p>one</p><ul><li>two</li></ul></li></ul><hr><h4>Deep</h4><p>a<br>b<img src=x></p></body></html>",
            "Pasted", "From HTML");
        // b becomes **, em becomes *, u becomes ++, s becomes ~~, mark becomes ==, and a red span
        // becomes {#FF0000}…{/}. Black colour and font-weight:normal add nothing. Literal * and +
        // are escaped, as in 2\*3 and C\++. The head is dropped, comments are kept, and a nested
        // li is indented two spaces. hr becomes ---, h4 becomes ###, and br becomes a newline.
        Assert.Equal("# Intro\n\n<!-- cut here -->\n\nSay **this** and *that*, ++under++ ~~gone~~ ==lit== {#FF0000}red{/} plain 2\\*3 C\\++\n\n" +
                     "not bold\n\n- one\n\n  - two\n\n---\n\n### Deep\n\na\nb\n", r.Markup);
        Assert.Equal(("Pasted", "From HTML"), (r.Title, r.Format));
        // The img is dropped and gives the only warning.
        Assert.Equal(["Pictures and media are left out."], r.Warnings);
    }

    [Fact]
    public void Imported_markup_reads_back_as_the_same_words_and_looks()
    {
        var r = HtmlImporter.FromHtml("<p>Say <b>this</b> <b><i>both</i></b> <u>u</u> <s>s</s> <mark>m</mark> <code>c</code> " +
                                      "<font color=red>red</font> 2*3 C++ a==b \\ ~~</p><p># not a heading</p>", "t", "f");
        // Parsing the markup back must give the original words. Escapes vanish, and "~~" and "#
        // not a heading" survive as plain text.
        var runs = MarkupParser.Parse(r.Markup, new MarkupOptions()).Blocks.SelectMany(b => b.Runs).ToList();
        Assert.Equal("Say this both u s m c red 2*3 C++ a==b \\ ~~# not a heading", string.Concat(runs.Select(x => x.Text)));
        Assert.Equal(RunStyle.Bold | RunStyle.Italic, runs.Single(x => x.Text == "both").Style);
        Assert.Equal([RunStyle.Underline, RunStyle.Strike, RunStyle.Highlight, RunStyle.Code],
                     runs.Where(x => x.Text is "u" or "s" or "m" or "c").Select(x => x.Style));
        // The named colour red comes back as #FF0000.
        Assert.Equal("#FF0000", runs.Single(x => x.Text == "red").Color);
    }

    [Fact]
    public void Rtf_goes_through_html()
    {
        // \s1 with \outlinelevel0 makes the heading. Colour table entry 1 is red and entry 2 is
        // yellow, so \cf1 gives {#FF0000} and \highlight2 gives ==. \'e9 gives é.
        var r = Import(Save("memo.rtf", @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;\red255\green255\blue0;}" +
            @"{\pard\s1\outlinelevel0\b\fs32 Title\par}\pard Hi \b bold\b0 , \i it\i0 , {\cf1 red} {\highlight2 lit} caf\'e9\par}"));
        Assert.Equal("# Title\n\nHi **bold**, *it*, {#FF0000}red{/} ==lit== café\n", r.Markup);
        // The title is the file name without its extension.
        Assert.Equal(("memo", "Imported from rich text."), (r.Title, r.Format));
    }

    const string WordNs = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";

    [Fact]
    public void Docx_reads_styles_runs_lists_comments_and_tables()
    {
        // Style H1, named "heading 1", makes a # heading. The Em style is italic and bold, but w:b
        // val 0 leaves only italic. Colour "auto" adds nothing, and comment 7 is pulled from
        // comments.xml. w:del and w:moveFrom text is dropped, while w:ins and w:moveTo text is
        // kept.
        var r = Import(Zip("plan.docx",
            ("word/document.xml", $"<w:document {WordNs}><w:body>" +
                "<w:p><w:pPr><w:pStyle w:val=\"H1\"/></w:pPr><w:r><w:t>Opening</w:t></w:r></w:p>" +
                "<w:p><w:r><w:t xml:space=\"preserve\">Hello </w:t></w:r><w:r><w:rPr><w:b/><w:color w:val=\"0000FF\"/></w:rPr><w:t>blue</w:t></w:r>" +
                "<w:r><w:rPr><w:rStyle w:val=\"Em\"/><w:b w:val=\"0\"/></w:rPr><w:t xml:space=\"preserve\"> soft</w:t></w:r>" +
                "<w:r><w:rPr><w:highlight w:val=\"yellow\"/><w:color w:val=\"auto\"/></w:rPr><w:t xml:space=\"preserve\"> lit</w:t></w:r>" +
                "<w:r><w:commentReference w:id=\"7\"/></w:r><w:r><w:br/><w:t>next</w:t><w:drawing/></w:r></w:p>" +
                "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"1\"/></w:numPr></w:pPr><w:r><w:t>point</w:t></w:r></w:p>" +
                "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>cell</w:t></w:r></w:p></w:tc></w:tr></w:tbl>" +
                "<w:p><w:del><w:r><w:delText>old</w:delText></w:r></w:del><w:ins><w:r><w:rPr><w:strike/></w:rPr><w:t>new</w:t></w:r></w:ins><w:moveFrom><w:r><w:t>was</w:t></w:r></w:moveFrom><w:moveTo><w:r><w:t xml:space=\"preserve\"> moved</w:t></w:r></w:moveTo></w:p>" +
                "</w:body></w:document>"),
            ("word/styles.xml", $"<w:styles {WordNs}><w:style w:styleId=\"H1\"><w:name w:val=\"heading 1\"/><w:rPr><w:b/></w:rPr></w:style>" +
                "<w:style w:styleId=\"Em\"><w:name w:val=\"Emphasis\"/><w:rPr><w:i/><w:b/></w:rPr></w:style></w:styles>"),
            ("word/comments.xml", $"<w:comments {WordNs}><w:comment w:id=\"7\"><w:p><w:r><w:t>check this</w:t></w:r></w:p></w:comment></w:comments>")));
        // The colour wraps outside the bold. The break becomes a newline, ilvl 1 gives a two-space
        // indent, and the table cell becomes a plain paragraph.
        Assert.Equal("# Opening\n\nHello {#0000FF}**blue**{/} *soft* ==lit== <!-- check this -->\nnext\n\n  - point\n\ncell\n\n~~new~~ moved\n", r.Markup);
        // The drawing and the table each add one warning, in that order.
        Assert.Equal(["Pictures are left out.", "Tables are read as plain paragraphs."], r.Warnings);
        Assert.Equal("Imported from a Word document.", r.Format);
    }

    [Fact]
    public void Odt_reads_headings_styles_lists_and_annotations()
    {
        // T2 names T1 as its parent, so "fast" gets T1's bold plus its own italic and yellow
        // background. Outline level 2 gives ##. The double space in "Part  one" collapses to one
        // space, and the line break becomes a newline.
        var r = Import(Zip("talk.odt", ("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" " +
            "xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"><office:automatic-styles>" +
            "<style:style style:name=\"T1\"><style:text-properties fo:font-weight=\"bold\"/></style:style>" +
            "<style:style style:name=\"T2\" style:parent-style-name=\"T1\"><style:text-properties fo:font-style=\"italic\" fo:background-color=\"#ffff00\"/></style:style>" +
            "</office:automatic-styles><office:body><office:text><text:h text:outline-level=\"2\">Part  one</text:h>" +
            "<text:p>Go <text:span text:style-name=\"T1\">now</text:span> <text:span text:style-name=\"T2\">fast</text:span><text:s text:c=\"2\"/>" +
            "<office:annotation><text:p>slow down</text:p></office:annotation><text:line-break/>end</text:p>" +
            "<text:list><text:list-item><text:p>first</text:p><text:list><text:list-item><text:p>inner</text:p></text:list-item></text:list></text:list-item></text:list>" +
            "</office:text></office:body></office:document-content>")));
        Assert.Equal("## Part one\n\nGo **now** ==***fast***== <!-- slow down -->\nend\n\n- first\n\n  - inner\n", r.Markup);
    }

    [Fact]
    public void Pptx_gives_one_slide_per_break_with_titles_and_notes()
    {
        // The slide order comes from sldIdLst through the rels. rId2 points at slide1.xml and rId1
        // at slide2.xml, so Welcome comes before Thanks.
        const string ns = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" " +
                          "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
                          "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        const string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
        // Builds one shape whose placeholder markup is ph and whose text body is body.
        static string Shape(string ph, string body) => $"<p:sp><p:nvSpPr><p:nvPr>{ph}</p:nvPr></p:nvSpPr><p:txBody>{body}</p:txBody></p:sp>";
        var r = Import(Zip("deck.pptx",
            ("ppt/presentation.xml", $"<p:presentation {ns}><p:sldIdLst><p:sldId r:id=\"rId2\"/><p:sldId r:id=\"rId1\"/></p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", rels + "<Relationship Id=\"rId1\" Type=\"x/slide\" Target=\"slides/slide2.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"x/slide\" Target=\"slides/slide1.xml\"/></Relationships>"),
            ("ppt/slides/slide1.xml", $"<p:sld {ns}><p:cSld><p:spTree>" + Shape("<p:ph type=\"title\"/>", "<a:p><a:r><a:t>Welcome</a:t></a:r></a:p>") +
                Shape("<p:ph idx=\"1\"/>", "<a:p><a:r><a:rPr b=\"1\"><a:solidFill><a:srgbClr val=\"00AA00\"/></a:solidFill></a:rPr><a:t>Big</a:t></a:r>" +
                "<a:r><a:t xml:space=\"preserve\"> news</a:t></a:r></a:p>") + "<p:pic/></p:spTree></p:cSld></p:sld>"),
            ("ppt/slides/_rels/slide1.xml.rels", rels + "<Relationship Id=\"rId3\" Type=\"x/notesSlide\" Target=\"../notesSlides/notesSlide1.xml\"/></Relationships>"),
            ("ppt/notesSlides/notesSlide1.xml", $"<p:notes {ns}><p:cSld><p:spTree>" + Shape("<p:ph type=\"sldNum\"/>", "<a:p><a:r><a:t>1</a:t></a:r></a:p>") +
                Shape("<p:ph type=\"body\"/>", "<a:p><a:r><a:t>smile</a:t></a:r><a:br/><a:r><a:t>wave</a:t></a:r></a:p>") + "</p:spTree></p:cSld></p:notes>"),
            ("ppt/slides/slide2.xml", $"<p:sld {ns}><p:cSld><p:spTree>" + Shape("", "<a:p><a:r><a:rPr i=\"1\" u=\"sng\"/><a:t>Thanks</a:t></a:r></a:p>") +
                "</p:spTree></p:cSld></p:sld>")));
        // The title placeholder becomes #. The notes body becomes quoted lines, and the
        // slide-number placeholder is dropped. Slides are separated by ---, and i with u="sng"
        // gives ++*…*++.
        Assert.Equal("# Welcome\n\n{#00AA00}**Big**{/} news\n\n> smile\n> wave\n\n---\n\n++*Thanks*++\n", r.Markup);
        Assert.Equal(["Pictures are left out."], r.Warnings);
    }

    [Fact]
    public void Pdf_rebuilds_headings_paragraphs_and_bold_from_the_layout()
    {
        // The 24-point line becomes the heading. The lines at y 700 and 686, 14 apart, join into
        // one paragraph, and the Helvetica-Bold run becomes **loud**. The drop from 686 to 640
        // starts a new paragraph.
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var plain = builder.AddStandard14Font(Standard14Font.Helvetica);
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        page.AddText("Big Title", 24, new PdfPoint(50, 750), plain);
        page.AddText("First line of", 12, new PdfPoint(50, 700), plain);
        page.AddText("text", 12, new PdfPoint(50, 686), plain);
        page.AddText("loud", 12, new PdfPoint(80, 686), bold);
        page.AddText("After a gap.", 12, new PdfPoint(50, 640), plain);
        var r = Import(Save("doc.pdf", builder.Build()));
        Assert.Equal("# Big Title\n\nFirst line of text **loud**\n\nAfter a gap.\n", r.Markup);
        Assert.Single(r.Warnings);
    }

    [Fact]
    public void Epub_reads_its_chapters_in_reading_order()
    {
        // The spine lists c2 before c1, and the output follows it rather than the manifest or the
        // nav, which names only c1.
        var r = Import(Zip("book.epub",
            ("mimetype", "application/epub+zip"),
            ("META-INF/container.xml", "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>" +
                "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>"),
            ("OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\">" +
                "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">x</dc:identifier><dc:title>Book</dc:title><dc:language>en</dc:language></metadata>" +
                "<manifest><item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>" +
                "<item id=\"c1\" href=\"c1.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c2\" href=\"c2.xhtml\" media-type=\"application/xhtml+xml\"/></manifest>" +
                "<spine><itemref idref=\"c2\"/><itemref idref=\"c1\"/></spine></package>"),
            ("OEBPS/nav.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><body>" +
                "<nav epub:type=\"toc\"><ol><li><a href=\"c1.xhtml\">One</a></li></ol></nav></body></html>"),
            ("OEBPS/c1.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><h2>Later</h2><p>End.</p></body></html>"),
            ("OEBPS/c2.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><h1>First</h1><p>It <i>began</i>.</p></body></html>")));
        Assert.Equal("# First\n\nIt *began*.\n\n## Later\n\nEnd.\n", r.Markup);
        Assert.Equal("Imported from an e-book.", r.Format);
    }

    /// <summary>
    /// SRT drops numbers and timings, strips tags, decodes &amp;amp; and turns CRLF into LF. VTT
    /// drops its header, NOTE block, cue ids, settings and voice tags, and "Hi" from two cues in a
    /// row comes out once. Markdown passes through with only line endings changed. a.csv uses its
    /// Script column, upper-cases the speaker as "JOE: ", unquotes fields and drops row 3's empty
    /// script. b.csv joins its semicolon-separated fields with spaces and keeps the blank line as a
    /// paragraph break.
    /// </summary>
    [Theory]
    [InlineData("a.srt", "1\r\n00:00:01,000 --> 00:00:02,000\r\n<i>Hello</i> there\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nSecond &amp; last\r\nline\r\n", "Hello there\nSecond & last\nline")]
    [InlineData("a.vtt", "WEBVTT\n\nNOTE a note\n\n00:01.000 --> 00:02.000 align:start\n<v Joe>Hi</v>\n\ncue2\n00:02.000 --> 00:03.000\nHi\n\n00:03.000 --> 00:04.000\nBye", "Hi\nBye")]
    [InlineData("a.md", "# Own **markup**\r\n\r\n[pause] kept", "# Own **markup**\n\n[pause] kept")]
    [InlineData("a.csv", "Scene,Speaker,Script\n1,Joe,\"Hello, all\"\n2,,\"Say \"\"hi\"\"\"\n3,Ann,\n", "JOE: Hello, all\n\nSay \"hi\"")]
    [InlineData("b.csv", "Welcome;everyone\n\nThanks;for;coming\n", "Welcome everyone\n\nThanks for coming")]
    public void Text_formats(string name, string text, string markup)
    {
        var r = Import(Save(name, text));
        Assert.Equal(markup, r.Markup);
        // Only a.csv produces a warning, exactly one.
        Assert.Equal(name == "a.csv", r.Warnings.Count == 1);
    }

    [Fact]
    public void Fountain_maps_scenes_cues_and_directions()
    {
        var r = Import(Save("play.fountain", "Title: The Play\nAuthor: Me\n\n# Act One\n\nINT. KITCHEN - DAY #1#\n\n" +
            "Joe enters, _slowly_.\n\nJOE (V.O.)\n(quietly)\nIs it *done*?\n\nANN\nYes. [[check line]]\n\nCUT TO:\n\n/* old scene */\n\n.FLASHBACK\n\n= a synopsis\n"));
        Assert.Equal("# Act One\n\n## INT. KITCHEN - DAY\n\n[Joe enters, ++slowly++.]\n\nJOE: [quietly]\nIs it *done*?\n\n" +
                     "ANN: Yes. {{check line}}\n\n[CUT TO:]\n\n<!-- old scene -->\n\n## FLASHBACK\n\n<!-- a synopsis -->", r.Markup);
        Assert.Equal(["The title page is left out."], r.Warnings);
        // Without a title page there is no warning. FADE IN: is bracketed, and @McClane forces a
        // cue, upper-cased as MCCLANE.
        Assert.Equal("[FADE IN:]\n\n[A room.]\n\nMCCLANE: Hi.", Import(Save("b.fountain", "FADE IN:\n\nA room.\n\n@McClane\nHi.")).Markup);
    }

    [Theory]
    [InlineData("notes.xyz", typeof(NotSupportedException))]
    [InlineData("empty.pdf", typeof(InvalidDataException))]
    [InlineData("broken.docx", typeof(InvalidDataException))]
    [InlineData("broken.odt", typeof(InvalidDataException))]
    [InlineData("broken.pptx", typeof(InvalidDataException))]
    [InlineData("broken.pdf", typeof(InvalidDataException))]
    [InlineData("broken.epub", typeof(InvalidDataException))]
    [InlineData("broken.rtf", typeof(InvalidDataException))]
    [InlineData("missing.docx", typeof(FileNotFoundException))]
    public void Unknown_or_unreadable_files_give_a_plain_error(string name, Type error)
    {
        // The missing case is never written. empty.pdf gets a one-page PDF with no text, and every
        // other case gets plain text under its extension.
        var path = name.StartsWith("missing") ? Path.Combine(folder, name)
            : name == "empty.pdf" ? Save(name, EmptyPdf()) : Save(name, "this is not that kind of file");
        var ex = Assert.Throws(error, () => Import(path));
        // The message must name the file when it is missing, ".xyz" when the format is unknown,
        // and otherwise say "not readable as".
        Assert.Contains(name.StartsWith("missing") ? name : name == "notes.xyz" ? ".xyz" : "not readable as", ex.Message);
    }

    /// <summary>
    /// One blank A4 page. The PDF is valid but holds no text, and importing it must throw
    /// InvalidDataException.
    /// </summary>
    static byte[] EmptyPdf()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4);
        return builder.Build();
    }
}
