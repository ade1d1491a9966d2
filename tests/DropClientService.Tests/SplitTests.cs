/*
 * Exercises the service's document splitting end to end by watching folders, not service
 * internals. Each test sets the split options, writes input documents into the split folder and
 * calls SplitInService. That helper starts the service, waits until the inbox and done folders
 * hold the expected file counts, stops the service and requires the split folder to be empty.
 * MakePdf builds the PDF inputs with the PdfPig writer, and PageCounts reopens the resulting
 * letters so tests can check how the pages were divided.
 */
using System;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace DropClientService.Tests
{
    public class SplitTests
    {
        /// <summary> One page per entry, each entry's texts written at their (x, y) in points. </summary>
        static void MakePdf(string _sFile, params (string text, double x, double y)[][] _Pages)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
                foreach (var page in _Pages)
                {
                    // 595 by 842 points is A4 portrait.
                    PdfPageBuilder pb = builder.AddPage(595, 842);
                    // Text is set in 12 pt Helvetica. PDF y coordinates run up from the bottom
                    // edge, so y 700 sits near the top of the page and y 100 near the bottom.
                    foreach (var t in page)
                        pb.AddText(t.text, 12, new PdfPoint(t.x, t.y), font);
                }
                File.WriteAllBytes(_sFile, builder.Build());
            }
        }

        /// <summary> Starts the service and waits for _nLetters letters in the Inbox and _nDone files in Done. </summary>
        static string[] SplitInService(DropTestEnvironment _Env, int _nLetters, int _nDone, int _nSeconds = 30)
        {
            _Env.StartService();
            // Counts every file in the folder with no filter, so any extra file in inbox or done
            // keeps the wait from ever succeeding.
            Func<string, int> count = f => Directory.GetFiles(_Env.Folder(f)).Length;
            // The log is the assertion message, so a timed-out wait shows what the service wrote.
            Assert.True(DropTestEnvironment.WaitFor(() => count("inbox") == _nLetters && count("done") == _nDone, _nSeconds),
                _Env.ReadLog());
            _Env.StopService();
            // This check runs only after the stop, so every input must have left the split folder,
            // whether it failed or was split.
            Assert.Empty(Directory.GetFiles(_Env.Folder("split")));
            // Sorting by path puts big_1, big_2 and big_3 in part order for the assertions.
            return Directory.GetFiles(_Env.Folder("inbox")).OrderBy(f => f).ToArray();
        }

        static int[] PageCounts(string[] _Files)
        {
            return _Files.Select(f => { using (var d = PdfDocument.Open(f)) return d.NumberOfPages; }).ToArray();
        }

        [Fact]
        public void FivePagesSplitByTwoGiveThreeLettersInTheInboxAndTheOriginalInDone()
        {
            using (var env = new DropTestEnvironment())
            {
                // Fixed-size splitting, where five pages taken two at a time give pages 1–2, 3–4
                // and 5.
                env.Set("splittype", "1");
                env.Set("splitpages", "2");
                // a document that isn't a PDF goes to Failed, first as the older
                File.WriteAllText(Path.Combine(env.Folder("split"), "bad.pdf"), "");
                File.SetLastWriteTime(Path.Combine(env.Folder("split"), "bad.pdf"), DateTime.Now.AddMinutes(-1));
                MakePdf(Path.Combine(env.Folder("split"), "big.pdf"),
                    Enumerable.Range(1, 5).Select(i => new[] { ("Page " + i, 50.0, 700.0) }).ToArray());

                // Only big.pdf is expected in Done; bad.pdf is counted nowhere here because it
                // goes to Failed.
                string[] letters = SplitInService(env, 3, 1);
                // A failed file keeps its original name, followed by an underscore, a suffix and
                // .pdf.
                Assert.Single(Directory.GetFiles(env.Folder("failed"), "bad.pdf_*.pdf"));
                Assert.Contains("File 'bad.pdf' could not be split", env.ReadLog());

                Assert.Equal(new[] { "big_1.pdf", "big_2.pdf", "big_3.pdf" }, letters.Select(Path.GetFileName));
                Assert.Equal(new[] { 2, 2, 1 }, PageCounts(letters));
                // The second letter starts at original page 3, as the two-page chunks predict.
                using (var d = PdfDocument.Open(letters[1]))
                    Assert.Equal("Page 3", d.GetPage(1).Text);
            }
        }

        [Fact]
        public void KeywordInsideTheRectangleStartsALetterAndOutsideItDoesNot()
        {
            using (var env = new DropTestEnvironment())
            {
                env.Set("splittype", "2");
                env.Set("splitkeyword", "Account 42");
                // The rectangle is chosen so that text at y 700 lies inside it and text at y 100
                // lies outside.
                env.Set("splitrect", "0,650,300,150");
                // "Account" and "42" drawn apart with no space between: the gap reads as the space.
                var inside = new[] { ("Account", 50.0, 700.0), ("42", 100.0, 700.0) };
                // Page 1 has no keyword, pages 2 and 4 have it inside the rectangle, and page 3
                // has it only outside. Letters therefore start at pages 2 and 4, giving page 1
                // alone, pages 2–3, and page 4: counts 1, 2, 1.
                MakePdf(Path.Combine(env.Folder("split"), "run.pdf"),
                    new[] { ("Cover", 50.0, 400.0) }, inside, new[] { ("Account 42", 50.0, 100.0) }, inside);

                string[] letters = SplitInService(env, 3, 1);

                Assert.Equal(new[] { 1, 2, 1 }, PageCounts(letters));
            }
        }

        [Fact]
        public void WordDocumentInTheSplitFolderIsConvertedThenSplit()
        {
            using (var env = new DropTestEnvironment())
            {
                env.Set("splittype", "1");
                env.Set("splitpages", "1");
                // The RTF \page break gives two pages, and with splitpages 1 each page becomes its
                // own letter.
                File.WriteAllText(Path.Combine(env.Folder("split"), "memo.rtf"), @"{\rtf1 Page one\page Page two\par}");

                // The wait allows 120 seconds because the input is converted before splitting. Two
                // files are expected in Done, and one of them is the .rtf checked below.
                string[] letters = SplitInService(env, 2, 2, 120);

                Assert.Equal(new[] { "memo_1.pdf", "memo_2.pdf" }, letters.Select(Path.GetFileName));
                Assert.Contains(Directory.GetFiles(env.Folder("done")), f => f.Contains("memo") && f.EndsWith(".rtf"));
            }
        }
    }
}
