/*
 * Checks that the chart tag rewrites a Word chart kept in a content control from a DataSet
 * parameter. Template puts a bar chart part and its drawing into a content control tagged "sales",
 * adds an untagged control after it, and adds a paragraph that declares the input "rows" followed
 * by the tag under test. Chart runs that template with the rows and reads back the report's only
 * chart part as XML, which each test inspects for series names, categories, values, kept
 * formatting and element order.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.ExpressionLanguage;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static DynamicWordReports.Tests.Templates;

namespace DynamicWordReports.Tests
{
    public class ChartTests
    {
        /// <summary>
        /// Chart namespace for reading the generated chart XML with LINQ to XML.
        /// </summary>
        static readonly XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        /// <summary>
        /// Namespace declarations spliced into each raw XML root below, so that the chart and
        /// content-control fragments parse on their own.
        /// </summary>
        const string NS = " xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"" +
            " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"" +
            " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"";

        /// <summary>
        /// A template with the tag and a bar chart in a content control tagged "sales".
        /// </summary>
        static byte[] Template(string tag) => Docx(main =>
        {
            // The chart gets the relationship id rIdChart, which the c:chart r:id in the drawing
            // below must match for the control to point at this part.
            var chart = main.AddNewPart<ChartPart>("rIdChart");
            using (var writer = new StreamWriter(chart.GetStream(FileMode.Create)))
                writer.Write("<c:chartSpace" + NS + "><c:chart><c:title><c:tx><c:rich><a:bodyPr/><a:p><a:r><a:t>Old</a:t></a:r></a:p></c:rich></c:tx></c:title>" +
                    "<c:plotArea><c:barChart><c:barDir val=\"col\"/><c:grouping val=\"clustered\"/>" +
                    "<c:ser><c:idx val=\"0\"/><c:order val=\"0\"/><c:spPr><a:solidFill><a:srgbClr val=\"123456\"/></a:solidFill></c:spPr></c:ser>" +
                    "<c:axId val=\"1\"/><c:axId val=\"2\"/></c:barChart></c:plotArea></c:chart></c:chartSpace>");
            main.Document.Body.Append(new SdtBlock("<w:sdt" + NS + "><w:sdtPr><w:tag w:val=\"sales\"/></w:sdtPr><w:sdtContent><w:p><w:r><w:drawing><wp:inline>" +
                "<wp:extent cx=\"3000000\" cy=\"2000000\"/><wp:docPr id=\"1\" name=\"Chart\"/><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">" +
                "<c:chart r:id=\"rIdChart\"/></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p></w:sdtContent></w:sdt>"));
            // An untagged content control beside the chart's; ChartMissingOrHidden expects exactly
            // one block without a tag to remain when the chart is hidden.
            main.Document.Body.Append(new SdtBlock(new SdtProperties(), new SdtContentBlock(new Paragraph())));
        }, "<#par inputname=\"rows\">" + tag);

        /// <summary>
        /// Three rows where south is null in Q2, so the south series expects only two values, 4.5
        /// and 6, while north gives 1, 2 and 3.
        /// </summary>
        static DataSet Rows()
        {
            var rows = new DataSet(new[] { "quarter", "north", "south" });
            rows.addRow(new object[] { "Q1", 1, 4.5 });
            rows.addRow(new object[] { "Q2", 2, null });
            rows.addRow(new object[] { "Q3", 3, 6 });
            return rows;
        }

        static XDocument Chart(string tag, DataSet rows = null)
        {
            // When no rows are passed, the three rows of Rows() are used.
            using (var report = Run(Template(tag), Parameters("rows", rows ?? Rows())))
            using (var document = Open(report))
            {
                // SingleOrDefault gives null when the report has no chart part and throws if it
                // has several; the XML is loaded before the package is disposed.
                var part = document.MainDocumentPart.ChartParts.SingleOrDefault();
                return part == null ? null : XDocument.Load(part.GetStream());
            }
        }

        /// <summary>
        /// Text of every c:v element below the element in document order, which serves for both
        /// category and value caches.
        /// </summary>
        static string[] Values(XElement element) => element.Descendants(c + "v").Select(v => v.Value).ToArray();

        [Fact]
        public void ChartSeriesComeFromTheData()
        {
            // With no seriescolumns, the test expects the first column, quarter, to give the
            // categories and each other column a series.
            var series = Chart("<#chart cctag=\"sales\" data==\"[rows]\">").Descendants(c + "ser").ToList();
            Assert.Equal(2, series.Count);
            Assert.Equal(new[] { "north", "south" }, series.Select(s => s.Element(c + "tx").Value));
            Assert.Equal(new[] { "Q1", "Q2", "Q3" }, Values(series[0].Element(c + "cat")));
            Assert.Equal(new[] { "1", "2", "3" }, Values(series[0].Element(c + "val")));
            Assert.Equal(new[] { "4.5", "6" }, Values(series[1].Element(c + "val")));
            Assert.Equal("123456", series[0].Element(c + "spPr").Descendants().Single(e => e.Name.LocalName == "srgbClr").Attribute("val").Value);
            // The chart schema needs ser elements before axId, so the series are expected in the
            // template series' place.
            Assert.Equal(new[] { "barDir", "grouping", "ser", "ser", "axId", "axId" }, series[0].Parent.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void ChartSeriesColumnsLabelsAndTitle()
        {
            // Only the south column becomes a series, renamed by serieslabels; title replaces the
            // template's title text Old.
            var chart = Chart("<#chart cctag=\"sales\" data==\"[rows]\" seriescolumns==\"Array('south')\" serieslabels==\"Array('South')\" title=\"Sales\">");
            var series = chart.Descendants(c + "ser").Single();
            Assert.Equal("South", series.Element(c + "tx").Value);
            Assert.Equal(new[] { "4.5", "6" }, Values(series.Element(c + "val")));
            Assert.Equal("Sales", chart.Descendants(c + "title").Single().Value);
        }

        [Fact]
        public void ChartWithDateCategories()
        {
            var rows = new DataSet(new[] { "day", "sales" });
            rows.addRow(new object[] { new System.DateTime(2024, 1, 2), 5 });
            rows.addRow(new object[] { new System.DateTime(2024, 1, 3, 12, 0, 0), 6 });
            // A culture whose decimal separator is a comma shows that the serial numbers are
            // written with a point whatever the current culture; finally restores the culture for
            // the other tests.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
            try
            {
                var categories = Chart("<#chart cctag=\"sales\" data==\"[rows]\">", rows).Descendants(c + "ser").First().Element(c + "cat");
                // Dates are expected as a numeric literal with a date format code rather than as
                // text.
                Assert.Equal("m/d/yyyy", categories.Element(c + "numLit").Element(c + "formatCode").Value);
                // These are OLE Automation date serials: the first day is 45293, and noon of the
                // next day adds half a day, 45294.5.
                Assert.Equal(new[] { "45293", "45294.5" }, Values(categories));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ChartWithMockData()
        {
            // With mock set and data given as a dash, the expected series are the four mock names
            // rather than anything from rows.
            Assert.Equal(new[] { "Opel", "Volvo", "Toyota", "Peugeot" }, Chart("<#chart cctag=\"sales\" data=\"-\" mock=\"true\">").Descendants(c + "ser").Select(s => s.Element(c + "tx").Value));
        }

        [Fact]
        public void ChartMissingOrHidden()
        {
            // A cctag naming no control fails the report with this message.
            Assert.Contains("Chart with tag \"other\" does not exist", Error(() => Run(Template("<#chart cctag=\"other\" data==\"[rows]\">"), Parameters("rows", Rows()))));
            // visible false is expected to leave only the untagged control, so the only SdtBlock
            // has no Tag.
            using (var report = Run(Template("<#chart cctag=\"sales\" data==\"[rows]\" visible==\"false\">"), Parameters("rows", Rows())))
            using (var document = Open(report))
                Assert.Null(document.MainDocumentPart.Document.Body.Descendants<SdtBlock>().Single().SdtProperties.GetFirstChild<Tag>());
        }
    }
}
