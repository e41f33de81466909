/*
 * Writes a two-column Excel template by putting the minimal OpenXML parts into a zip by hand, and
 * reads link lists from pasted text, .txt, .csv and .xlsx into a LinkList. Text goes straight to
 * ParseText. CSV and xlsx are first flattened into rows of cell strings, and FromRows then picks
 * the link column and takes names from the column to its right. Every path extracts links with the
 * same LinkRx match plus Trim cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LiteGet
{
    /// <summary>读出来的链接清单：每个链接带一个可选的新名字。</summary>
    internal sealed class LinkList
    {
        public readonly List<string> Urls = new List<string>();
        public readonly List<string> NewNames = new List<string>();   // same length as Urls; "" = no new name
        public int Column = 1;     // 1-based column the links were found in (always 1 for pasted text / .txt)
        public int Duplicates;     // repeated links (each counted once in Urls)
        public int Ignored;        // non-empty lines / rows without a link
        private readonly HashSet<string> _seen = new HashSet<string>();

        internal void Add(string url, string name)
        {
            // On a repeat the first name wins. The later row's name is dropped along with its URL,
            // which keeps Urls and NewNames aligned by index.
            if (!_seen.Add(url)) { Duplicates++; return; }
            Urls.Add(url);
            NewNames.Add(name);
        }
    }

    /// <summary>
    /// Excel 模板的生成，和 .xlsx / .csv / .txt 清单的读取。
    /// 不用任何包：.xlsx 就是一个装着 XML 的 zip。
    /// </summary>
    internal static class SheetReader
    {
        // A link runs up to whitespace, quotes/angle brackets, or full-width / CJK punctuation
        // (a pasted Chinese paragraph puts "，" or "。" right after a link).
        private static readonly Regex LinkRx = new Regex(
            "https?://[^\\s\"<>\u2018-\u201D\u2026\u3000-\u303F\uFF01-\uFF0F\uFF1A-\uFF20\uFF3B-\uFF40\uFF5B-\uFF65]+",
            RegexOptions.IgnoreCase);

        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public static void WriteTemplate(string path)
        {
            // Resolving to a full path first gives GetDirectoryName a real folder even for a bare
            // file name, where it would return an empty string and CreateDirectory would throw.
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Row 1 uses style index 1, the bold cellXfs entry defined in styles.xml; the two
            // sample rows use index 0.
            string rows = Row(1, Lang.T("链接地址（URL）"), Lang.T("重命名（可留空）"), 1)
                        + Row(2, "https://example.com/files/manual.pdf", Lang.T("示例-产品手册.pdf"), 0)
                        + Row(3, "https://example.com/files/data.xlsx", Lang.T("示例-数据表.xlsx"), 0);
            // FileMode.Create overwrites an existing file. The nested usings dispose the zip
            // before the stream, so the archive is finished before the file closes.
            using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                    + "</Types>");
                Part(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "</Relationships>");
                Part(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"" + MainNs + "\" xmlns:r=\"" + RelNs + "\"><sheets>"
                    + "<sheet name=\"" + SecurityElement.Escape(Lang.T("下载清单")) + "\" sheetId=\"1\" r:id=\"rId1\"/>"
                    + "</sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"" + RelNs + "/styles\" Target=\"styles.xml\"/>"
                    + "</Relationships>");
                // 两种字体：常规 / 加粗（表头）
                Part(zip, "xl/styles.xml",
                    "<styleSheet xmlns=\"" + MainNs + "\">"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                    + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                    + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                    + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
                    + "</styleSheet>");
                // Column A is set to 60 characters wide for links and column B to 30 for names.
                // Rows are inline strings, so no sharedStrings part is needed.
                Part(zip, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"" + MainNs + "\">"
                    + "<cols><col min=\"1\" max=\"1\" width=\"60\" customWidth=\"1\"/><col min=\"2\" max=\"2\" width=\"30\" customWidth=\"1\"/></cols>"
                    + "<sheetData>" + rows + "</sheetData></worksheet>");
            }
        }

        private static string Row(int r, string a, string b, int style)
        {
            return "<row r=\"" + r + "\">" + Cell("A" + r, a, style) + Cell("B" + r, b, style) + "</row>";
        }

        private static string Cell(string at, string text, int style)
        {
            return "<c r=\"" + at + "\" s=\"" + style + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(text) + "</t></is></c>";
        }

        private static void Part(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer closes the entry stream. In Create mode only one entry may be
            // open at a time, so this must happen before the next CreateEntry.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }

        /// <summary>.xlsx / .csv / .txt；不支持的类型抛出带提示文字的异常。</summary>
        public static LinkList Read(string path)
        {
            // The extension alone picks the reader, with case ignored. A file with no extension
            // falls through to the generic error.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".xlsx") return FromRows(ReadXlsx(path));
            if (ext == ".csv") return FromRows(ParseCsv(ReadText(path)));
            if (ext == ".txt") return ParseText(ReadText(path));
            if (ext == ".xls") throw new NotSupportedException(Lang.T("不支持旧版 .xls 格式。请在 Excel 中另存为 .xlsx 或 .csv 后再导入。"));
            throw new NotSupportedException(Lang.T("不支持的文件类型：") + ext);
        }

        /// <summary>粘贴框的规则：一行可有多个链接，去掉结尾标点；重复只算一次，没有链接的非空行计入忽略。</summary>
        public static LinkList ParseText(string text)
        {
            var list = new LinkList();
            // Splitting on \n alone leaves a \r at the end of Windows lines. \r is whitespace, so
            // it never ends up inside a match, and Trim removes it for the ignored check.
            foreach (var line in (text ?? "").Split('\n'))
            {
                bool any = false;
                foreach (Match m in LinkRx.Matches(line))
                {
                    string url = Trim(m.Value);
                    if (url == null) continue;
                    list.Add(url, "");
                    any = true;
                }
                if (!any && line.Trim().Length > 0) list.Ignored++;
            }
            return list;
        }

        // Trailing ASCII punctuation is cut; a ")" only when it has no "(" to close inside the link.
        private static string Trim(string url)
        {
            while (url.Length > 0)
            {
                char c = url[url.Length - 1];
                if (c == ')' && url.Count(x => x == '(') >= url.Count(x => x == ')')) break;
                if (".,;:!?'`)]}*".IndexOf(c) < 0) break;
                url = url.Substring(0, url.Length - 1);
            }
            return url.Length > url.IndexOf("://", StringComparison.Ordinal) + 3 ? url : null;
        }

        /// <summary>
        /// Returns only the first usable link in a cell, unlike ParseText, which keeps every link
        /// on a line.
        /// </summary>
        private static string FirstLink(string cell)
        {
            foreach (Match m in LinkRx.Matches(cell ?? ""))
            {
                string url = Trim(m.Value);
                if (url != null) return url;
            }
            return null;
        }

        // Link column = the column holding the most links (leftmost on a tie); names from the next one.
        // Rows above the first link (headers) are passed over; later rows without a link are ignored.
        private static LinkList FromRows(List<List<string>> rows)
        {
            // Maps a 0-based column index to the number of rows whose cell there holds a link.
            var counts = new Dictionary<int, int>();
            foreach (var row in rows)
                for (int i = 0; i < row.Count; i++)
                    if (FirstLink(row[i]) != null) counts[i] = (counts.ContainsKey(i) ? counts[i] : 0) + 1;
            var list = new LinkList();
            if (counts.Count == 0) return list;
            // On a tie the lower index wins. For example, columns 0 and 2 with three links each
            // give column 0.
            int col = counts.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key;
            list.Column = col + 1;
            bool started = false;
            foreach (var row in rows)
            {
                string url = col < row.Count ? FirstLink(row[col]) : null;
                if (url != null)
                {
                    // started flips on the first link, so header rows above it are never counted.
                    // Later rows count as ignored only if some cell has non-whitespace text, so
                    // blank rows are passed over.
                    started = true;
                    // The name is the trimmed cell just right of the link column; a missing or
                    // null cell gives an empty name.
                    list.Add(url, col + 1 < row.Count ? (row[col + 1] ?? "").Trim() : "");
                }
                else if (started && row.Any(c => !string.IsNullOrWhiteSpace(c))) list.Ignored++;
            }
            return list;
        }

        // UTF-8 (with or without BOM) when the bytes are valid UTF-8, else the system code page.
        private static string ReadText(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string s;
            // The throwing decoder fails on any invalid UTF-8 sequence, which triggers the
            // fallback. A UTF-8 BOM decodes to U+FEFF and is stripped below.
            try { s = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { s = Encoding.Default.GetString(bytes); }
            return s.TrimStart('\uFEFF');
        }

        // 逗号 / 分号 / 制表符：看第一行里哪个最多；引号内的分隔符和换行照原样保留。
        private static List<List<string>> ParseCsv(string text)
        {
            string first = text.Split('\n')[0];
            // Only the first line votes, and separators inside quotes on that line count too. A
            // challenger replaces the current choice only with a strictly higher count, so 2
            // commas and 2 semicolons stay comma.
            char sep = ',';
            foreach (char c in new[] { ';', '\t' })
                if (first.Count(x => x == c) > first.Count(x => x == sep)) sep = c;
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote gives one quote. A single quote only leaves
                    // quoted mode while the cell continues, so a"b"c reads as abc.
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == sep) { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    // \r\n, a lone \r and a lone \n each end one row; the pair is consumed as a
                    // single break.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else cell.Append(c);
            }
            // Keeps a final row that has no trailing newline. A trailing newline has already
            // flushed its row, so no extra empty row is added.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        // 第一张工作表：workbook.xml 的第一个 sheet 经 rels 找到文件；找不到就用 xl/worksheets 下的第一个。
        private static List<List<string>> ReadXlsx(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var rels = new Dictionary<string, string>();
                string shared = "xl/sharedStrings.xml", sheet = null;
                var relDoc = Load(zip, "xl/_rels/workbook.xml.rels");
                if (relDoc != null)
                    foreach (var r in relDoc.Descendants().Where(e => e.Name.LocalName == "Relationship"))
                    {
                        string target = (string)r.Attribute("Target") ?? "";
                        // Targets are made zip-relative: a leading "/" is package-rooted, and
                        // anything else is relative to xl/.
                        target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                        rels[(string)r.Attribute("Id") ?? ""] = target;
                        if (((string)r.Attribute("Type") ?? "").EndsWith("/sharedStrings")) shared = target;
                    }
                var book = Load(zip, "xl/workbook.xml");
                var first = book == null ? null : book.Descendants().FirstOrDefault(e => e.Name.LocalName == "sheet");
                var id = first == null ? null : first.Attributes().FirstOrDefault(a => a.Name.LocalName == "id");
                // A relation that points at a missing entry is treated as absent, so the fallback
                // below gets a chance.
                if (id != null && rels.ContainsKey(id.Value) && zip.GetEntry(rels[id.Value]) != null) sheet = rels[id.Value];
                // Shorter names sort first, so sheet2.xml comes before sheet10.xml; ordinal order
                // then breaks ties of equal length.
                if (sheet == null)
                    sheet = zip.Entries.Select(e => e.FullName)
                        .Where(n => n.StartsWith("xl/worksheets/") && n.EndsWith(".xml"))
                        .OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).FirstOrDefault();
                if (sheet == null) throw new InvalidDataException(Lang.T("这个表格里没有找到工作表。"));

                var strings = new List<string>();
                var sst = Load(zip, shared);
                if (sst != null)
                    foreach (var si in sst.Root.Elements().Where(e => e.Name.LocalName == "si"))
                        strings.Add(Text(si));

                var rows = new List<List<string>>();
                // Rows are taken in document order and their r attributes are not used, so skipped
                // row numbers do not produce empty rows.
                foreach (var r in Load(zip, sheet).Descendants().Where(e => e.Name.LocalName == "row"))
                {
                    var row = new List<string>();
                    foreach (var c in r.Elements().Where(e => e.Name.LocalName == "c"))
                    {
                        // Columns before this cell are padded with empty strings so list indexes
                        // match sheet columns. For example, a lone C5 gives ["", "", value].
                        int col = ColumnOf((string)c.Attribute("r"), row.Count);
                        while (row.Count < col) row.Add("");
                        string t = (string)c.Attribute("t");
                        var v = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
                        var inline = c.Elements().FirstOrDefault(e => e.Name.LocalName == "is");
                        int n;
                        // An inline string wins. Otherwise a missing <v> gives empty, a
                        // shared-string index outside the table gives empty, and any other type,
                        // numbers included, keeps the raw <v> text.
                        string value = inline != null ? Text(inline)
                            : v == null ? ""
                            : t == "s" ? (int.TryParse(v.Value, out n) && n >= 0 && n < strings.Count ? strings[n] : "")
                            : v.Value;
                        row.Add(value);
                    }
                    rows.Add(row);
                }
                return rows;
            }
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        // 富文本的各段 <t> 连起来；日文的注音 <rPh> 不算
        private static string Text(XElement e)
        {
            return string.Concat(e.Descendants().Where(x => x.Name.LocalName == "t" && x.Parent.Name.LocalName != "rPh").Select(x => x.Value));
        }

        // "C5" -> 2 (0-based); without a reference the cell follows the previous one.
        private static int ColumnOf(string at, int next)
        {
            if (string.IsNullOrEmpty(at)) return next;
            // Letters are read up to the first non-letter in base 26 with A=1: "AB12" gives 1*26+2
            // = 28, returned as 27.
            int col = 0;
            foreach (char ch in at.ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') break;
                col = col * 26 + (ch - 'A' + 1);
            }
            // A reference with no leading letters also falls back to next, the position right
            // after the previous cell.
            return col > 0 ? col - 1 : next;
        }
    }
}
