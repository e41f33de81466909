/*
 * Checks SheetReader's import of link lists from .xlsx, .csv and plain text. The result holds
 * parallel Urls and NewNames lists, the 1-based column the links were found in, and counts of
 * duplicate and ignored rows. The xlsx cases build workbooks by hand with ZipFile, so the reader
 * has to follow the workbook relationships and the shared-strings part instead of fixed paths. The
 * last case pins the localised messages for unsupported input.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace LiteGet.Tests
{
    public class SheetReaderTests
    {
        [Fact]
        public void TemplateReadsBackAsItsTwoExampleRows()
        {
            Lang.Set("en");
            // Nothing here creates the sub folder, so WriteTemplate has to make it before writing.
            string p = Path.Combine(TestEnv.NewDir(), "sub", "t.xlsx");
            SheetReader.WriteTemplate(p);
            SheetReader.WriteTemplate(p);   // overwrites
            var l = SheetReader.Read(p);
            Assert.Equal(new[] { "https://example.com/files/manual.pdf", "https://example.com/files/data.xlsx" }, l.Urls);
            // Expected names go through Lang.T because the template's example names are localised,
            // and Lang.Set("en") above fixes which translation applies.
            Assert.Equal(new[] { Lang.T("示例-产品手册.pdf"), Lang.T("示例-数据表.xlsx") }, l.NewNames);
            Assert.Equal(1, l.Column);
            Assert.Equal(0, l.Ignored);
        }

        [Fact]
        public void XlsxFollowsWorkbookRelsAndSharedStrings()
        {
            string p = Path.Combine(TestEnv.NewDir(), "s.xlsx");
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            using (var zip = ZipFile.Open(p, ZipArchiveMode.Create))
            {
                // The workbook's only sheet points through r:id rId7 to worksheets/sheet2.xml,
                // while sheet1.xml holds a wrong link; reading the right link shows the
                // relationship is followed rather than sheet1 being assumed.
                Put(zip, "xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"x\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
                // The shared-strings part has the unusual name strs.xml and can be found only
                // through its relationship.
                Put(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId7\" Type=\"t/worksheet\" Target=\"worksheets/sheet2.xml\"/><Relationship Id=\"rId8\" Type=\"t/sharedStrings\" Target=\"strs.xml\"/></Relationships>");
                Put(zip, "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData><row><c r=\"A1\" t=\"inlineStr\"><is><t>https://example.com/wrong</t></is></c></row></sheetData></worksheet>");
                // Row 1 has the header URL (shared string 0) in column B, row 3 has the link as
                // string 1 in B and the name as string 2 in C, and row 4 has only a number in
                // column A.
                Put(zip, "xl/worksheets/sheet2.xml", "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"B1\" t=\"s\"><v>0</v></c></row>"
                    + "<row r=\"3\"><c r=\"B3\" t=\"s\"><v>1</v></c><c r=\"C3\" t=\"s\"><v>2</v></c></row><row r=\"4\"><c r=\"A4\"><v>5</v></c></row></sheetData></worksheet>");
                // String 1 is split into two rich-text runs that must be joined into one URL, and
                // string 2 carries an rPh run whose text x must not end up in the name.
                Put(zip, "xl/strs.xml", "<sst " + ns + "><si><t>URL</t></si><si><r><t>https://example.com/</t></r><r><t>a.pdf</t></r></si><si><t>新名</t><rPh><t>x</t></rPh></si></sst>");
            }
            var l = SheetReader.Read(p);
            Assert.Equal(new[] { "https://example.com/a.pdf" }, l.Urls);
            Assert.Equal(new[] { "新名" }, l.NewNames);
            Assert.Equal(2, l.Column);
            Assert.Equal(1, l.Ignored);   // the header row is passed over, row 4 is ignored
        }

        private static void Put(ZipArchive zip, string name, string xml)
        {
            // The writer is disposed at once, because ZipArchive in Create mode allows only one
            // entry stream to be open at a time.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        }

        [Fact]
        public void CsvSeparatorsQuotingAndBom()
        {
            string d = TestEnv.NewDir();
            string semi = Path.Combine(d, "a.csv");
            // Semicolon-separated with a BOM: row 1 quotes a field holding the separator and
            // escapes quotes by doubling them, row 2 has a quoted line break, row 3 repeats row
            // 1's URL, row 4 has no URL, and an empty line ends the file.
            File.WriteAllText(semi, "id;note;url;name\r\n1;\"a;b\";https://example.com/a.pdf;\"r \"\"q\"\".pdf\"\r\n"
                + "2;\"two\r\nlines\";https://example.com/b.zip;\r\n3;;https://example.com/a.pdf;dup\r\n4;none;;\r\n\r\n", new UTF8Encoding(true));
            var l = SheetReader.Read(semi);
            Assert.Equal(new[] { "https://example.com/a.pdf", "https://example.com/b.zip" }, l.Urls);
            // Row 2's empty name column still yields an empty string, so NewNames stays aligned
            // with Urls; the name dup is dropped together with its duplicate URL.
            Assert.Equal(new[] { "r \"q\".pdf", "" }, l.NewNames);
            Assert.Equal(3, l.Column);
            Assert.Equal(1, l.Duplicates);
            Assert.Equal(1, l.Ignored);

            string tab = Path.Combine(d, "b.csv");
            // Tab-separated without a BOM: the comma inside the name must not split it, so here
            // the tab has to be taken as the separator.
            File.WriteAllText(tab, "链接\t名字\nhttps://example.com/t.pdf\t文件,1.pdf\n", new UTF8Encoding(false));
            l = SheetReader.Read(tab);
            Assert.Equal(new[] { "文件,1.pdf" }, l.NewNames);

            string comma = Path.Combine(d, "c.csv");
            // A single line with no header row, whose quoted first field contains a comma; the
            // link is still found in the second column.
            File.WriteAllText(comma, "\"x, y\",https://example.com/c.pdf,c.pdf\n", new UTF8Encoding(false));
            l = SheetReader.Read(comma);
            Assert.Equal(new[] { "https://example.com/c.pdf" }, l.Urls);
            Assert.Equal(2, l.Column);
        }

        [Fact]
        public void PasteRuleFindsEveryLinkAndCountsTheRest()
        {
            // Links are surrounded by full-width punctuation, brackets, quotes and a trailing
            // period. The expected list shows this punctuation is trimmed, while the parentheses
            // in F_(x) are kept and only the final period is dropped.
            var l = SheetReader.ParseText("请下载：https://example.com/a.pdf，还有 https://example.com/b.zip。\r\n"
                + "(https://example.com/c.png), \"https://example.com/d.txt\" https://w.org/F_(x).\n"
                + "again https://example.com/a.pdf!\n  no link here\n\nhttps://\n");
            Assert.Equal(new[] { "https://example.com/a.pdf", "https://example.com/b.zip", "https://example.com/c.png",
                "https://example.com/d.txt", "https://w.org/F_(x)" }, l.Urls);
            Assert.Equal(5, l.NewNames.Count);
            Assert.Equal(1, l.Duplicates);
            Assert.Equal(2, l.Ignored);
            Assert.Equal(1, l.Column);

            string txt = Path.Combine(TestEnv.NewDir(), "p.txt");
            File.WriteAllText(txt, "see https://example.com/x.pdf; and HTTP://example.com/y\n");
            // Two links are found, so the upper-case HTTP scheme is matched as well.
            Assert.Equal(2, SheetReader.Read(txt).Urls.Count);
        }

        [Fact]
        public void UnsupportedFilesGiveTheirMessages()
        {
            Lang.Set("en");
            string d = TestEnv.NewDir();
            string xls = Path.Combine(d, "a.xls"), doc = Path.Combine(d, "a.doc"), empty = Path.Combine(d, "e.xlsx");
            File.WriteAllText(xls, "x");
            File.WriteAllText(doc, "x");
            // A zip holding only an empty workbook.xml has no sheets, which is the third error
            // case.
            using (var zip = ZipFile.Open(empty, ZipArchiveMode.Create)) Put(zip, "xl/workbook.xml", "<workbook/>");
            // The .xls and .doc files only contain the text x, so their messages depend on the
            // extension and not on the content.
            Assert.Equal(Lang.T("不支持旧版 .xls 格式。请在 Excel 中另存为 .xlsx 或 .csv 后再导入。"), Assert.ThrowsAny<Exception>(() => SheetReader.Read(xls)).Message);
            Assert.Equal(Lang.T("不支持的文件类型：") + ".doc", Assert.ThrowsAny<Exception>(() => SheetReader.Read(doc)).Message);
            Assert.Equal(Lang.T("这个表格里没有找到工作表。"), Assert.ThrowsAny<Exception>(() => SheetReader.Read(empty)).Message);
        }
    }
}
