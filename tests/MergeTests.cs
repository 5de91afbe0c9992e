/*
 * Checks the tags that merge other templates into a report: subreport, loop and dataset. Shared
 * subtemplates are saved once in the static constructor; other tests save their own before
 * running. Each assertion builds an outer template, runs it and compares the joined paragraph text
 * or the parts of the resulting package.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.ExpressionLanguage;
using Color = System.Drawing.Color;
using System.IO;
using System.Linq;
using Xunit;
using static DynamicWordReports.Tests.Templates;

namespace DynamicWordReports.Tests
{
    public class MergeTests
    {
        /// <summary>
        /// Runs once, before the class is first used, so sub.docx and row.docx exist for every
        /// test. The row template prints loopindex + 1, and "Row 1" for the first item shows that
        /// loopindex starts at 0.
        /// </summary>
        static MergeTests()
        {
            Save("sub.docx", Docx("<#par inputname=\"who\">Hi <#exp value==\"[who]\">"));
            Save("row.docx", Docx("<#par inputname=\"item\"><#par inputname=\"loopindex\">Row <#exp value==\"[loopindex] + 1\">: <#exp value==\"[item]\">"));
        }

        [Fact]
        public void SubreportPassesTagParametersOrAllParameters()
        {
            // The first call passes who as a tag attribute. The second has no attribute and relies
            // on passallparameters to forward the outer who. The template path works both with and
            // without a leading slash.
            Assert.Equal("A\nHi Al\nB", Text(Docx("A", "<#subreport template=\"sub.docx\" who=\"Al\">", "B")));
            Assert.Equal("Hi Cy", Text(Docx("<#par inputname=\"who\"><#subreport template=\"/sub.docx\" passallparameters=\"true\">"), Parameters("who", "Cy")));
            Assert.Contains("template is not defined properly", Error(() => Run(Docx("<#subreport visible=\"true\">"))));
        }

        [Fact]
        public void SubreportBringsItsLinksAndStyles()
        {
            // Only the subtemplate has a style part and a hyperlink relationship. The asserts
            // check that both the relationship target and the Strong style reach the main part of
            // the report.
            Save("linked.docx", Docx(Styles, "<#link address=\"http://example.com/\" text=\"site\" style=\"Strong\">"));
            using (var report = Run(Docx("<#subreport template=\"linked.docx\">")))
            using (var document = Open(report))
            {
                var main = document.MainDocumentPart;
                var hyperlink = main.Document.Body.Descendants<Hyperlink>().Single();
                Assert.Equal("http://example.com/", main.HyperlinkRelationships.Single(r => r.Id == hyperlink.Id).Uri.ToString());
                Assert.Contains(main.StyleDefinitionsPart.Styles.Elements<Style>(), style => style.StyleId == "Strong");
            }
        }

        [Fact]
        public void LoopWritesTheRowTemplateForEachItem()
        {
            // The loop tag's paragraph is replaced by one paragraph per item, in place between the
            // paragraphs around it.
            Assert.Equal("Before\nRow 1: a\nRow 2: b\nRow 3: c\nAfter",
                Text(Docx("Before", "<#loop list==\"Array('a','b','c')\" loopparameter=\"item\" template=\"row.docx\">", "After")));
        }

        [Fact]
        public void LoopFiltersSortsAndLeavesEmptyRowsOut()
        {
            Save("shown.docx", Docx("<#par inputname=\"item\"><#exp value==\"[item]\" visible==\"[item] <> 'b'\">"));
            // A row whose only content is hidden is dropped entirely: the result is "a\nc", not
            // "a\n\nc".
            Assert.Equal("a\nc", Text(Docx("<#loop list==\"Array('a','b','c')\" loopparameter=\"item\" template=\"shown.docx\">")));
            // The filter is applied before indexing, so c becomes Row 2 rather than Row 3.
            Assert.Equal("Row 1: a\nRow 2: c", Text(Docx("<#loop list==\"Array('a','b','c')\" loopparameter=\"item\" filter=\"[item] <> 'b'\" template=\"row.docx\">")));
            // The rows come out sorted, but loopindex keeps each item's position in the unsorted
            // list b, c, a. So a, at position 2, prints Row 3.
            Assert.Equal("Row 3: a\nRow 1: b\nRow 2: c", Text(Docx("<#loop list==\"Array('b','c','a')\" loopparameter=\"item\" sortvalue=\"[item]\" template=\"row.docx\">")));
            // A list holding one empty string yields no rows, so only the paragraphs around the
            // tag remain.
            Assert.Equal("A\nB", Text(Docx("A", "<#loop list==\"Array('')\" loopparameter=\"item\" template=\"row.docx\">", "B")));
        }

        [Fact]
        public void LoopRefusesSortValuesOfDifferentTypes()
        {
            // The sort value is 'x' for a and the number 1 for b, and this mix of a string and a
            // number is rejected.
            Assert.Contains("Found sort expressions which evaluated to different types",
                Error(() => Run(Docx("<#loop list==\"Array('a','b')\" loopparameter=\"item\" sortvalue=\"if([item] = 'a', 'x', 1)\" template=\"row.docx\">"))));
        }

        [Fact]
        public void DatasetWritesHeaderAndRows()
        {
            // The header template receives the column names as columnheader_1, columnheader_2,
            // numbered from 1 by position.
            Save("header.docx", Docx("<#par inputname=\"columnheader_1\"><#par inputname=\"columnheader_2\"><#exp value==\"[columnheader_1] + ' / ' + [columnheader_2]\">"));
            // The row template reads column 1 by position (column_1) and column 2 by its name
            // (size), showing that both forms are passed.
            Save("line.docx", Docx("<#par inputname=\"column_1\"><#par inputname=\"size\"><#exp value==\"[column_1] + ' / ' + [size]\">"));
            var rows = new DataSet(new[] { "name", "size" });
            rows.addRow(new object[] { "a", 1 });
            rows.addRow(new object[] { "b", 2 });
            Assert.Equal("name / size\na / 1\nb / 2\nEnd",
                Text(Docx("<#par inputname=\"rows\"><#dataset data==\"[rows]\" headertemplate=\"header.docx\" rowtemplate=\"line.docx\">", "End"), Parameters("rows", rows)));
        }

        [Fact]
        public void PictureInRowTemplateIsShownInTheReport()
        {
            // A 4×4 red PNG is supplied once as a parameter and handed to each loop row through
            // pic==[img]. The test checks that both rows embed a part whose bytes equal the
            // original.
            byte[] png = Png(4, 4, 96, Color.Red);
            Save("picture.docx", Docx("<#par inputname=\"pic\"><#image imagedata==\"[pic]\">"));
            using (var report = Run(Docx("<#par inputname=\"img\"><#loop list==\"Array('a','b')\" loopparameter=\"item\" template=\"picture.docx\" pic==\"[img]\">"), Parameters("img", new DataFile(png))))
            using (var document = Open(report))
            {
                var main = document.MainDocumentPart;
                var blips = main.Document.Body.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().ToList();
                Assert.Equal(2, blips.Count);
                foreach (var blip in blips)
                    using (var stream = main.GetPartById(blip.Embed).GetStream())
                    using (var copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        Assert.Equal(png, copy.ToArray());
                    }
            }
        }
    }
}
