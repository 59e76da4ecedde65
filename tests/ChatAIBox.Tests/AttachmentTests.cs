/*
 * Checks that Documents.Read turns PDF, DOCX, XLSX and plain-text bytes into text, and that
 * Documents.Compose joins several attachments into one message. It also checks that both methods
 * throw InvalidDataException when input falls outside their limits. The fixtures are built in
 * memory: a PDF written with PdfPig, and ZIP archives holding hand-written OOXML parts.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using ChatAIBox.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ChatAIBox.Tests;

public class AttachmentTests
{
    /// <summary>
    /// Builds a package with one ZIP entry per (name, xml) pair. The archive's using block ends
    /// before ToArray, because ZipArchive writes its central directory only on dispose; reading the
    /// stream earlier would give an incomplete archive.
    /// </summary>
    static byte[] Zip(params (string Name, string Xml)[] parts)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(xml);
        return output.ToArray();
    }

    /// <summary>
    /// Namespace declarations spliced into the XML so that element names fall in the
    /// WordprocessingML and SpreadsheetML namespaces; S also binds the r prefix used for
    /// relationship ids.
    /// </summary>
    const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    const string S = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

    [Fact]
    public void PdfDocxXlsxAndTextAreReadAndComposedIntoOneMessage()
    {
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Quarterly figures", 12, new(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        // The w:tab between two runs is expected to come out as a tab, and each w:p as its own
        // line: "First\tline\nSecond".
        var docx = Zip(("word/document.xml", $"<w:document {W}><w:body><w:p><w:r><w:t>First</w:t><w:tab/><w:t>line</w:t></w:r></w:p><w:p><w:r><w:t>Second</w:t></w:r></w:p></w:body></w:document>"));
        // The workbook names sheet "Data" with id rId1, and the rels part maps rId1 to sheet1.xml.
        // A1 is shared string 0 ("total"), B1 is a plain number, and C1 has only a formula, so C1
        // is expected as "=B1*2".
        var xlsx = Zip(
            ("xl/workbook.xml", $"<workbook {S}><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst {S}><si><t>total</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet {S}><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\"><v>42</v></c><c r=\"C1\"><f>B1*2</f></c></row></sheetData></worksheet>"));
        Assert.Contains("Quarterly figures", Documents.Read("report.pdf", pdf.Build()).Text);
        // ReplaceLineEndings keeps the assertion independent of the line break the reader emits; a
        // full Windows-style path still reads as DOCX.
        Assert.Equal("First\tline\nSecond", Documents.Read(@"C:\docs\notes.docx", docx).Text.ReplaceLineEndings("\n"));
        Assert.Equal("[工作表：Data]\nA1: total\tB1: 42\tC1: =B1*2", Documents.Read("book.xlsx", xlsx).Text.ReplaceLineEndings("\n"));
        // The text contains a backtick fence, so Compose is expected to wrap it in ~~~ instead,
        // keeping the inner ``` from closing the block.
        var code = Documents.Read("a.md", Encoding.UTF8.GetBytes("x ``` y"));
        // With an empty prompt, the message is expected to start with the file names joined by "、"
        // in the order given.
        var message = Documents.Compose("", [Documents.Read("notes.docx", docx), code]);
        Assert.StartsWith("文件：notes.docx、a.md", message);
        Assert.EndsWith("~~~text\nx ``` y\n~~~", message);
    }

    [Fact]
    public void AttachmentsOutsideTheLimitsAreRefused()
    {
        // In order, these are refused: no bytes, one byte over MaxBytes, and an unsupported
        // extension.
        Assert.Throws<InvalidDataException>(() => Documents.Read("empty.txt", []));
        Assert.Throws<InvalidDataException>(() => Documents.Read("big.txt", new byte[Documents.MaxBytes + 1]));
        Assert.Throws<InvalidDataException>(() => Documents.Read("tool.exe", [1, 2]));
        // A NUL byte in a text file.
        Assert.Throws<InvalidDataException>(() => Documents.Read("binary.txt", [65, 0, 1, 66]));
        // Text one character over MaxCharacters.
        Assert.Throws<InvalidDataException>(() => Documents.Read("long.txt", Encoding.UTF8.GetBytes(new string('a', Documents.MaxCharacters + 1))));
        // Bytes that are not a PDF, a DOCX without word/document.xml, and unclosed XML.
        Assert.Throws<InvalidDataException>(() => Documents.Read("broken.pdf", [1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => Documents.Read("empty.docx", Zip(("word/other.xml", "<x/>"))));
        Assert.Throws<InvalidDataException>(() => Documents.Read("broken.docx", Zip(("word/document.xml", "<w:document"))));
        // 0xFF is not valid UTF-8, and FF FE followed by a single byte leaves half a UTF-16 code
        // unit.
        Assert.Throws<InvalidDataException>(() => Documents.Read("odd.txt", [0x41, 0xFF, 0x42]));
        Assert.Throws<InvalidDataException>(() => Documents.Read("half.txt", [0xFF, 0xFE, 0x41]));
        var file = new DocumentAttachment("f", "f.txt", new string('a', 1000), 1000);
        // MaxFiles + 1 small files are refused by their count alone.
        Assert.Throws<InvalidDataException>(() => Documents.Compose("p", Enumerable.Repeat(file, Documents.MaxFiles + 1).ToArray()));
        var large = file with { Text = new string('a', Documents.MaxCharacters) };
        // Exactly MaxFiles files, each at MaxCharacters, pass the per-file limits and the count
        // limit, but with a million-character prompt the total is refused.
        Assert.Throws<InvalidDataException>(() => Documents.Compose(new string('p', 1_000_000), Enumerable.Repeat(large, Documents.MaxFiles).ToArray()));
    }
}
