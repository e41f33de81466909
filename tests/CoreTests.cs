/*
 * Unit tests that call the static helpers directly and assert exact outputs: language resolution
 * and translation fallback, size, speed and time formatting, file-name cleaning and numbering, zip
 * packing, and settings saved to and loaded from one file. Parallel runs are turned off for the
 * whole assembly because Lang.Set changes one current language for the process and Settings always
 * uses the same file. Tests that change either one put it back afterwards, either by setting "en"
 * again or by deleting the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiteGet.Tests
{
    public class LangTests
    {
        [Fact]
        public void ResolveKeepsKnownCodesAndDetectsTheRest()
        {
            // A lowercase known code passes through unchanged, while the uppercase "EN" and null
            // both have to give whatever Detect returns.
            Assert.Equal("de", Lang.Resolve("de"));
            Assert.Equal(Lang.Detect(), Lang.Resolve("EN"));
            Assert.Equal(Lang.Detect(), Lang.Resolve(null));
        }

        [Fact]
        public void ChineseVariantSplitsTraditionalRegions()
        {
            // A TW region and a Hant script tag both give zh-Hant, even when the region is CN.
            // zh-SG stays plain zh, and a non-Chinese culture gives null.
            Assert.Equal("zh-Hant", Lang.ChineseVariant("zh-TW"));
            Assert.Equal("zh-Hant", Lang.ChineseVariant("zh-Hant-CN"));
            Assert.Equal("zh", Lang.ChineseVariant("zh-SG"));
            Assert.Null(Lang.ChineseVariant("en-US"));
        }

        [Fact]
        public void TFallsBackToEnglishThenToTheKey()
        {
            // The finally block puts English back, because Lang.Set changes state that every later
            // test reads.
            try
            {
                Lang.Set("ar");
                var ar = Lang.TableOf("ar");
                string missing = null;
                // This finds the first base key that the Arabic table lacks. If the table is
                // complete, the English-fallback assertion below is skipped.
                foreach (var k in Lang.BaseKeys) if (!ar.ContainsKey(k)) { missing = k; break; }
                if (missing != null) Assert.Equal(Lang.En[missing], Lang.T(missing));
                // A key that is in no table comes back exactly as written.
                Assert.Equal("不在表里", Lang.T("不在表里"));
                Lang.Set("zh");
                Assert.Equal("就绪", Lang.T("就绪"));
            }
            finally { Lang.Set("en"); }
        }

        [Fact]
        public void FKeepsTheTemplateOnABadPlaceholder()
        {
            Lang.Set("en");
            // Only one argument is given for two placeholders, so F must return the translated
            // template unfilled instead of throwing. With both arguments the template is filled.
            Assert.Equal("{0} / {1} done", Lang.F("已完成 {0} / {1}", 1));
            Assert.Equal("3 / 4 done", Lang.F("已完成 {0} / {1}", 3, 4));
        }

        [Fact]
        public void NoTableHoldsKeysOutsideEnglish()
        {
            // No language may carry a key that English lacks.
            foreach (var d in Lang.All) Assert.Empty(Lang.ExtraKeys(d.Code));
        }
    }

    public class NamesTests
    {
        [Fact]
        public void FormatsSizesSpeedsAndTimes()
        {
            Lang.Set("en");
            Assert.Equal("512 B", Names.FmtSize(512));
            // 1572864 is 1.5 × 1048576, so it prints as 1.5 MB. 1258291 is about 1.2 × 1048576, so
            // it prints as 1.2 MB/s.
            Assert.Equal("1.5 MB", Names.FmtSize(1572864));
            Assert.Equal("", Names.FmtSpeed(0));
            Assert.Equal("1.2 MB/s", Names.FmtSpeed(1258291));
            Assert.Equal("45 s", Names.FmtTime(45));
            // 125 s splits into 2 min and 5 s. 3660 s is shown only as hours and minutes, so the
            // seconds are dropped.
            Assert.Equal("2 min 5 s", Names.FmtTime(125));
            Assert.Equal("1 h 1 min", Names.FmtTime(3660));
            // An infinite time, a negative time and a zero speed all give empty text.
            Assert.Equal("", Names.FmtTime(double.PositiveInfinity));
            Assert.Equal("", Names.FmtTime(-1));
        }

        [Fact]
        public void SanitizeDropsForbiddenCharactersAndTrailingDots()
        {
            Assert.Equal("ab.txt", Names.Sanitize("a<b>.txt"));
            // Trailing dots and spaces are trimmed away together, and a name made only of
            // forbidden characters ends up empty.
            Assert.Equal("report", Names.Sanitize("report. . "));
            Assert.Equal("", Names.Sanitize("?*"));
        }

        [Fact]
        public void UniqueNumbersTakenNames()
        {
            string d = TestEnv.NewDir();
            File.WriteAllText(Path.Combine(d, "a.txt"), "x");
            File.WriteAllText(Path.Combine(d, "a (1).txt"), "x");
            // a.txt and a (1).txt are both taken, so the next free number is 2. A name that is
            // free comes back unchanged, joined to the folder.
            Assert.Equal(Path.Combine(d, "a (2).txt"), Names.Unique(d, "a.txt"));
            Assert.Equal(Path.Combine(d, "b.txt"), Names.Unique(d, "b.txt"));
        }
    }

    public class ZipPackerTests
    {
        [Fact]
        public void PacksExistingFilesAndRenamesDuplicates()
        {
            string d = TestEnv.NewDir();
            Directory.CreateDirectory(Path.Combine(d, "x"));
            File.WriteAllText(Path.Combine(d, "a.txt"), "1");
            File.WriteAllText(Path.Combine(d, "x", "a.txt"), "2");
            int count;
            // gone.txt does not exist, so it is skipped and the count reports only the two files
            // packed. The second a.txt gets " (1)", and the entries keep list order.
            string zip = ZipPacker.Pack(Path.Combine(d, "out"), new List<string> { Path.Combine(d, "a.txt"), Path.Combine(d, "x", "a.txt"), Path.Combine(d, "gone.txt") }, out count);
            Assert.Equal(2, count);
            using (var z = ZipFile.OpenRead(zip))
            {
                Assert.Equal(2, z.Entries.Count);
                Assert.Equal("a.txt", z.Entries[0].FullName);
                Assert.Equal("a (1).txt", z.Entries[1].FullName);
            }
        }

        [Fact]
        public void LeavesNoZipWhenNothingExists()
        {
            string d = TestEnv.NewDir();
            int count;
            // When no input file exists, Pack returns empty text and creates no zip in the folder.
            Assert.Equal("", ZipPacker.Pack(d, new List<string> { Path.Combine(d, "none.bin") }, out count));
            Assert.Empty(Directory.GetFiles(d));
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SavedValuesLoadBackAndBrokenFilesGiveDefaults()
        {
            TestEnv.Init();
            // Retry 0 is included to show that a zero survives the round trip instead of turning
            // into the default.
            var s = new Settings { Lang = "fr", Concurrency = 8, Retry = 0, TimeoutSec = 120, SaveDir = "/tmp/dl", Naming = 2, Pack = true };
            s.Save();
            var l = Settings.Load();
            Assert.Equal(new object[] { "fr", 8, 0, 120, "/tmp/dl", 2, true },
                new object[] { l.Lang, l.Concurrency, l.Retry, l.TimeoutSec, l.SaveDir, l.Naming, l.Pack });
            // An unreadable number and a NUL byte must not throw. They only leave the default
            // concurrency in place.
            File.WriteAllText(Settings.FilePath, "concurrency=zero\n\0garbage");
            Assert.Equal(new Settings().Concurrency, Settings.Load().Concurrency);
            // The file is removed so that later tests begin with no saved settings.
            File.Delete(Settings.FilePath);
        }
    }
}
