/*
 * Turns one uploaded file into plain text and merges attachments into a single chat message. Read
 * checks the raw size and cleans the name, then picks an extractor by extension: PdfPig for PDF,
 * XML parts read from the ZIP for DOCX and XLSX, or strict text decoding for everything else it
 * allows. It then trims the text and applies the 250,000-character cap. Compose wraps each
 * attachment in a fenced block under the prompt and enforces the file-count and total-length
 * limits. Every rejection is an InvalidDataException whose message is meant for the user.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ChatAIBox.Core;

/// <summary>
/// Bytes is the size of the uploaded file, not the length of the extracted text.
/// </summary>
public sealed record DocumentAttachment(string Id, string Name, string Text, long Bytes);

/// <summary>Extracts text from uploaded files and combines it with the message text.</summary>
public static class Documents {
    public const int MaxFiles = 6;
    public const int MaxBytes = 20 * 1024 * 1024;
    public const int MaxCharacters = 250_000;
    public const int MaxMessageCharacters = 2_000_000;
    const long MaxXmlBytes = 16L * 1024 * 1024;
    /// <summary>
    /// The 16 MiB limit applies to each XML part, and the 64 MiB limit is the running total for all
    /// parts read from one archive.
    /// </summary>
    const long MaxExpandedBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Files with these extensions, with no extension, or with names such as ".env.local" are
    /// decoded as plain text.
    /// </summary>
    static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) {
        ".txt",".md",".markdown",".csv",".tsv",".json",".jsonl",".xml",".yaml",".yml",".toml",".ini",".cfg",".conf",".log",
        ".html",".htm",".css",".scss",".less",".js",".mjs",".cjs",".ts",".tsx",".jsx",".vue",".svelte",".py",".pyi",".cs",
        ".csproj",".sln",".c",".h",".cpp",".hpp",".java",".kt",".kts",".go",".rs",".swift",".dart",".sh",".bat",".cmd",
        ".ps1",".sql",".r",".rb",".php",".tex",".ipynb",".properties",".env",".gitignore"
    };
    static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static DocumentAttachment Read(string name, byte[] bytes) {
        if (bytes.Length == 0) throw new InvalidDataException("文件为空");
        if (bytes.Length > MaxBytes) throw new InvalidDataException("单个文件不能超过 20 MB");
        // Backslashes are turned into slashes first so that GetFileName drops Windows-style
        // folders on any OS, e.g. "C:\docs\a.txt" gives "a.txt".
        name = Path.GetFileName(name.Replace('\\', '/'));
        name = Regex.Replace(name, @"[\p{Cc}<>]", " ").Trim();
        if (name.Length == 0) name = "文件";
        // The extension below is taken from this cleaned and shortened name.
        if (name.Length > 256) name = name[..256];
        string extension = Path.GetExtension(name).ToLowerInvariant();
        // Path.GetExtension(".env.local") returns ".local", so the ".env." prefix test is what
        // sends such names to Decode.
        string text = extension switch {
            ".pdf" => ReadPdf(bytes),
            ".docx" => ReadWord(bytes),
            ".xlsx" => ReadSpreadsheet(bytes),
            _ when TextTypes.Contains(extension) || extension.Length == 0 || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase) => Decode(bytes),
            _ => throw new InvalidDataException("暂不支持此格式，请选择文本、代码、PDF、DOCX 或 XLSX 文件")
        };
        // Trims a BOM, NUL characters and whitespace from both ends only.
        text = text.Trim('\uFEFF', '\0', ' ', '\t', '\r', '\n');
        // The length check runs before the emptiness check, so oversized text reports the length
        // error.
        CheckLength(text.Length);
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException(extension == ".pdf" ? "PDF 没有可提取的文字，扫描件请先转文字或使用图片输入" : "文件没有可读取的文字");
        // A new GUID is created on every call, so reading the same file twice yields two distinct
        // ids.
        return new DocumentAttachment(Guid.NewGuid().ToString(), name, text, bytes.LongLength);
    }

    public static string Compose(string prompt, IReadOnlyList<DocumentAttachment> files) {
        // With no files, the prompt is returned untouched, even if it is blank.
        if (files.Count == 0) return prompt;
        if (files.Count > MaxFiles) throw new InvalidDataException("每条消息最多附加 6 个文件");
        // A blank prompt is replaced by the file names joined with "、".
        StringBuilder result = new(string.IsNullOrWhiteSpace(prompt) ? "文件：" + string.Join("、", files.Select(f => f.Name)) : prompt.Trim());
        foreach (DocumentAttachment file in files) {
            CheckLength(file.Text.Length);
            // The fence is one longer than the shorter of the two marker runs and uses that
            // marker. Example: the longest backtick run is 4 and the longest tilde run is 2, so
            // fence = max(3, 2+1) = 3 and marker '~'. The "~~~" fence is longer than any tilde run
            // in the text, so the text cannot close the block early.
            int fence = Math.Max(3, Math.Min(MaxRun(file.Text, '`'), MaxRun(file.Text, '~')) + 1);
            char marker = MaxRun(file.Text, '`') <= MaxRun(file.Text, '~') ? '`' : '~';
            string fenceText = new(marker, fence);
            result.Append("\n\n---\n\n附件资料：").Append(file.Name).Append("\n\n")
                  .Append(fenceText).Append("text\n").Append(file.Text).Append('\n').Append(fenceText);
            // The check runs after each file is appended, so it fails as soon as the running total
            // passes 2,000,000.
            if (result.Length > MaxMessageCharacters) throw new InvalidDataException("文件内容与消息合计超过 200 万字符，请拆分发送");
        }
        return result.ToString();
    }
    /// <summary>
    /// Returns the longest run of consecutive marker characters; "a``b```" gives 3.
    /// </summary>
    static int MaxRun(string text, char marker) {
        int run = 0, result = 0;
        foreach (char c in text) {
            run = c == marker ? run + 1 : 0;
            result = Math.Max(result, run);
        }
        return result;
    }
    static void CheckLength(int length) {
        if (length > MaxCharacters) throw new InvalidDataException("单个文件提取文字超过 25 万字符，请拆分文件；内容未被截断");
    }
    static string Decode(byte[] bytes) {
        string? text = null;
        try {
            // The UTF-32 LE mark FF FE 00 00 is tested before the UTF-16 LE mark FF FE, because it
            // begins with the same two bytes.
            if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 })) text = new UTF32Encoding(false, true, true).GetString(bytes, 4, bytes.Length - 4);
            else if (bytes.AsSpan().StartsWith(new byte[] { 0, 0, 0xFE, 0xFF })) text = new UTF32Encoding(true, true, true).GetString(bytes, 4, bytes.Length - 4);
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) text = new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2);
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) text = new UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2);
            else try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) {
                // On .NET, code page 54936 is only available after this provider is registered.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
            }
        } catch (DecoderFallbackException error) { throw new InvalidDataException("此文件不是可读取的文本，请转换为支持的文档格式", error); }
        // NULs at the ends are rejected here too, because Read trims them only after Decode
        // returns.
        if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\f' or '\r'))) throw new InvalidDataException("此文件不是可读取的文本，请转换为支持的文档格式");
        CheckLength(text.Length);
        return text;
    }
    static string ReadPdf(byte[] bytes) {
        try {
            using PdfDocument pdf = PdfDocument.Open(bytes);
            // The page count is checked before any text is extracted.
            if (pdf.NumberOfPages > 500) throw new InvalidDataException("PDF 超过 500 页，请拆分后上传");
            StringBuilder text = new();
            foreach (var page in pdf.GetPages()) {
                text.AppendLine($"[第 {page.Number} 页]");
                string content = ContentOrderTextExtractor.GetText(page);
                if (!string.IsNullOrWhiteSpace(content)) text.AppendLine(content);
                // The check runs after each page, so a huge PDF fails partway through instead of
                // being extracted in full.
                CheckLength(text.Length);
            }
            string result = text.ToString();
            // If nothing remains once the page headers are removed, "" is returned so that Read
            // shows the scanned-PDF message. Otherwise the headers are kept.
            return Regex.Replace(result, @"\[第 \d+ 页\]\s*", "").Trim().Length == 0 ? "" : result;
        } catch (InvalidDataException) { throw; } catch (Exception error) when (error is not OutOfMemoryException) { throw new InvalidDataException("无法读取 PDF，请确认文件完整且没有密码保护", error); }
    }
    /// <summary>
    /// Returns null when the part is absent. Entry.Length is the declared uncompressed size, and it
    /// is added to the counter shared through ref. Example: with 15 MiB parts, the totals run 15,
    /// 30, 45, 60, 75, so the fifth part throws.
    /// </summary>
    static XDocument? Xml(ZipArchive archive, string name, ref long expanded) {
        ZipArchiveEntry? entry = archive.GetEntry(name);
        if (entry == null) return null;
        // Because of short-circuiting, a part that fails the per-part check is never added to the
        // total.
        if (entry.Length > MaxXmlBytes || (expanded += entry.Length) > MaxExpandedBytes) throw new InvalidDataException("文档解压后的内容过大，请拆分文件");
        using Stream stream = entry.Open();
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXmlBytes });
        try { return XDocument.Load(reader); } catch (XmlException error) { throw new InvalidDataException("文档内容已损坏，无法读取，请确认文件完整", error); }
    }
    static string ReadWord(byte[] bytes) {
        using MemoryStream stream = new(bytes, false);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        long expanded = 0;
        XDocument document = Xml(archive, "word/document.xml", ref expanded) ?? throw new InvalidDataException("DOCX 文件缺少正文");
        StringBuilder result = new();
        void Add(XDocument document) {
            foreach (var paragraph in document.Descendants(Word + "p")) {
                // Only nodes whose nearest enclosing paragraph is this one are kept. Text in a
                // nested paragraph is output once, when the outer loop reaches that nested
                // paragraph.
                foreach (XElement node in paragraph.Descendants().Where(t => t.Ancestors(Word + "p").FirstOrDefault() == paragraph)) {
                    if (node.Name == Word + "t") result.Append(node.Value);
                    else if (node.Name == Word + "tab") result.Append('\t');
                    else if (node.Name == Word + "br" || node.Name == Word + "cr") result.AppendLine();
                    CheckLength(result.Length);
                }
                result.AppendLine();
                CheckLength(result.Length);
            }
        }
        Add(document);
        foreach (string name in new[] { "word/footnotes.xml", "word/endnotes.xml" }) {
            XDocument? notes = Xml(archive, name, ref expanded);
            // Each notes part that exists gets its own "[附注]" heading.
            if (notes != null) { result.AppendLine("[附注]"); Add(notes); }
        }
        return result.ToString();
    }
    static string ReadSpreadsheet(byte[] bytes) {
        using MemoryStream stream = new(bytes, false);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        long expanded = 0;
        // Phonetic runs (rPh) are left out of the shared strings. If the part is missing, the
        // table is empty.
        string[] strings = Xml(archive, "xl/sharedStrings.xml", ref expanded)?.Descendants(Sheet + "si")
            .Select(si => string.Concat(si.Descendants(Sheet + "t").Where(t => !t.Ancestors(Sheet + "rPh").Any()).Select(t => t.Value))).ToArray() ?? [];
        XDocument workbook = Xml(archive, "xl/workbook.xml", ref expanded) ?? throw new InvalidDataException("XLSX 文件缺少工作簿");
        // Without this part, no sheet finds a target, so every sheet is skipped.
        XDocument? relationships = Xml(archive, "xl/_rels/workbook.xml.rels", ref expanded);
        XNamespace relationNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        StringBuilder result = new();
        foreach (XElement sheet in workbook.Descendants(Sheet + "sheet")) {
            string? id = (string?)sheet.Attribute(relationNamespace + "id");
            // Matches the sheet's r:id to a relationship Id and ignores external targets.
            string? target = (string?)relationships?.Root?.Elements().FirstOrDefault(r => (string?)r.Attribute("Id") == id && (string?)r.Attribute("TargetMode") != "External")?.Attribute("Target");
            if (target == null) continue;
            Uri relationshipBase = new("https://document.invalid/xl/workbook.xml");
            // A relative target resolves against workbook.xml, e.g. "worksheets/sheet1.xml"
            // becomes "/xl/worksheets/sheet1.xml". A target like "../x.xml" becomes "/x.xml", and
            // an absolute URI changes the host; the check below rejects both.
            Uri resolved = new(relationshipBase, target);
            if (resolved.Host != "document.invalid" || !resolved.AbsolutePath.StartsWith("/xl/worksheets/", StringComparison.Ordinal)) continue;
            // The path is unescaped so that "%20" matches a space in the entry name, and the
            // leading slash is removed to form the ZIP entry name.
            XDocument? worksheet = Xml(archive, Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/')), ref expanded);
            if (worksheet == null) continue;
            result.AppendLine($"[工作表：{sheet.Attribute("name")?.Value}]");
            foreach (XElement row in worksheet.Descendants(Sheet + "row")) {
                foreach (XElement cell in row.Elements(Sheet + "c")) {
                    string? type = (string?)cell.Attribute("t"); string value = cell.Element(Sheet + "v")?.Value ?? "";
                    // An index that is out of range or not numeric leaves the raw value in place.
                    if (type == "s" && int.TryParse(value, out int index) && index >= 0 && index < strings.Length) value = strings[index];
                    else if (type == "inlineStr") value = string.Concat(cell.Descendants(Sheet + "t").Select(t => t.Value));
                    else if (type == "b") value = value == "1" ? "true" : "false";
                    // A cell with a formula but no cached value is shown as "=" plus the formula.
                    if (value.Length == 0 && cell.Element(Sheet + "f") is XElement formula) value = "=" + formula.Value;
                    // Empty cells are skipped. Each written cell is labelled with its reference,
                    // such as "B3", and followed by a tab.
                    if (value.Length > 0) result.Append(cell.Attribute("r")?.Value ?? "单元格").Append(": ").Append(value).Append('\t');
                    CheckLength(result.Length);
                }
                result.AppendLine();
                CheckLength(result.Length);
            }
        }
        return result.ToString();
    }
}
