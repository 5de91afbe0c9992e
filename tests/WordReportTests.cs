/*
 * Checks tags that work within a single template: parameters, variables, report settings,
 * expressions, visibility, tags split across runs, headers and comments, the report's own
 * functions, and error messages. Each test builds a template with Docx and runs it. It then
 * compares the text, the document properties or the exception text.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.ExpressionLanguage;
using System;
using System.Linq;
using Xunit;
using static DynamicWordReports.Tests.Templates;

namespace DynamicWordReports.Tests
{
    public class WordReportTests
    {
        [Fact]
        public void PlainTextComesThroughUnchanged()
        {
            // With no tags present, the text is unchanged, including the double space.
            Assert.Equal("Hello world\nSecond  line", Text(Docx("Hello world", "Second  line")));
        }

        [Fact]
        public void ParameterTakesTheGivenValueOrTheDefaultAndConverts()
        {
            // "parameter" and "par" both declare parameters. b is not given, so its default is
            // used, exposed under the outputname c. "41" is converted to an integer, so [n] + 1
            // gives 42.
            var template = Docx("<#parameter inputname=\"a\"><#par inputname=\"b\" defaultvalue=\"B\" outputname=\"c\"><#parameter inputname=\"n\" datatype=\"integer\">",
                "<#exp value==\"[a] + '/' + [c] + '/' + ([n] + 1)\">");
            Assert.Equal("A/B/42", Text(template, Parameters("a", "A", "n", "41")));
        }

        [Fact]
        public void ParameterRefusesMissingInvalidAndUnconvertibleValues()
        {
            Assert.Contains("Parameter \"a\" is not provided", Error(() => Run(Docx("<#parameter inputname=\"a\">"))));
            // The validation expression sees the value as value; 3 fails "value > 5", and the
            // message is appended.
            Assert.Contains("provided value is not valid. Too small",
                Error(() => Run(Docx("<#parameter inputname=\"a\" datatype=\"integer\" validation=\"value > 5\" validationmessage=\"Too small\">"), Parameters("a", "3"))));
            Assert.Contains("can not be converted to integer", Error(() => Run(Docx("<#parameter inputname=\"a\" datatype=\"integer\">"), Parameters("a", "x"))));
        }

        [Fact]
        public void VariableIsSetOnceAndReplacedInTextParameters()
        {
            // value== evaluates 2 * 3 to 6. A plain value= is literal text, in which {{v}} is
            // replaced by the variable.
            Assert.Equal("x=6", Text(Docx("<#var name=\"v\" value==\"2 * 3\">", "<#exp value=\"x={{v}}\">")));
            // The short and long tag names share one namespace, so a second v is rejected.
            Assert.Contains("already contains a parameter or variable \"v\"",
                Error(() => Run(Docx("<#var name=\"v\" value=\"1\"><#variable name=\"v\" value=\"2\">"))));
        }

        [Fact]
        public void ReportSettingsSetNameDateFormatAndFieldUpdates()
        {
            // The name loses its colon, the dateformat applies to date output, and updatefields
            // sets UpdateFieldsOnOpen in the settings part.
            var template = Docx("<#par inputname=\"d\"><#reportsettings name=\"Sales: 2024\" dateformat=\"dd.MM.yyyy\" updatefields=\"true\" contentdispositiontype=\"inline\">",
                "<#exp value==\"[d]\">");
            using (var report = Run(template, Parameters("d", new DateTime(2024, 3, 5))))
            {
                Assert.Equal("Sales 2024", report.reportName);
                Assert.Equal("inline", report.contentDispositionType);
                Assert.Equal("05.03.2024", Text(report));
                using (var document = Open(report))
                    Assert.True(document.MainDocumentPart.DocumentSettingsPart.Settings.Elements<UpdateFieldsOnOpen>().Single().Val.Value);
            }
            // Without a name setting, reportname() is taken from the report path "/report.docx".
            Assert.Equal("report", Text(Docx("<#reportsettings dateformat=\"yyyy\"><#exp value==\"reportname()\">")));
        }

        [Fact]
        public void ExpressionWritesValueLineBreaksAndStyle()
        {
            // "\r\n" becomes a Break between two Text elements in one run. The lowercase style
            // name "strong" resolves to the character style Strong. "Heading 1" resolves to the
            // paragraph style id Heading1.
            using (var report = Run(Docx(Styles, "<#par inputname=\"nl\"><#exp value==\"'a' + [nl] + 'b'\" style=\"strong\">", "<#expression value=\"T\" style=\"Heading 1\">"), Parameters("nl", "\r\n")))
            using (var document = Open(report))
            {
                var paragraphs = document.MainDocumentPart.Document.Body.Elements<Paragraph>().ToList();
                var run = paragraphs[0].Elements<Run>().Single();
                Assert.Equal(new[] { "a", "b" }, run.Elements<Text>().Select(t => t.Text));
                Assert.Single(run.Elements<Break>());
                Assert.Equal("Strong", run.RunProperties.RunStyle.Val.Value);
                Assert.Equal("Heading1", paragraphs[1].ParagraphProperties.ParagraphStyleId.Val.Value);
            }
            Assert.Contains("Style \"nostyle\" was not found", Error(() => Run(Docx(Styles, "<#exp value=\"1\" style=\"nostyle\">"))));
            Assert.Equal("ab", Text(Docx("<#par inputname=\"c\"><#exp value==\"'a' + [c] + 'b'\">"), Parameters("c", "\u0001")));
        }

        [Fact]
        public void VisibleFalseRemovesTheTag()
        {
            // Hiding a tag removes only the tag, so both spaces around it remain. A paragraph
            // holding only a hidden tag disappears entirely, since no second line is left.
            Assert.Equal("a  b", Text(Docx("a <#exp value=\"X\" visible==\"1 > 2\"> b", "<#exp value=\"Y\" visible=\"false\">")));
        }

        [Fact]
        public void TagSplitOverRunsIsFoundAndSpacesAroundItKept()
        {
            // The tag is spread over four runs. Text outside it keeps preserve wherever it has
            // edge spaces, and the inserted "2" carries no Space attribute.
            using (var report = Run(Docx("before |<#ex|p value==\"|1 + 1\"| > after")))
            {
                Assert.Equal("before 2 after", Text(report));
                using (var document = Open(report))
                {
                    var texts = document.MainDocumentPart.Document.Body.Descendants<Text>().ToList();
                    Assert.All(texts.Where(t => t.Text.Trim() != t.Text), t => Assert.Equal(SpaceProcessingModeValues.Preserve, t.Space.Value));
                    Assert.Null(texts.Single(t => t.Text == "2").Space);
                }
            }
            // The tag fills only the first of three Text elements in one run, and the following
            // texts are kept after the value.
            Assert.Equal("1bc", Text(Docx(main => main.Document.Body.Append(new Paragraph(new Run(new Text("<#exp value=\"1\">"), new Text("b"), new Text("c")))))));
        }

        [Fact]
        public void TagInHeaderOrCommentIsProcessed()
        {
            // The header part holds a tag and is referenced from the body's section properties.
            var template = Docx(main =>
            {
                var header = main.AddNewPart<HeaderPart>();
                header.Header = new Header(Paragraph("Page of <#exp value==\"reportname()\">"));
                main.Document.Body.Append(new SectionProperties(new HeaderReference() { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }));
            }, "body");
            // reportname() drops the folder and the extension of "/folder/quarterly.docx".
            using (var report = new WordReport("/folder/quarterly.docx", null, new DataFile(template), null, Context()))
            using (var document = Open(report))
                Assert.Equal("Page of quarterly", document.MainDocumentPart.HeaderParts.Single().Header.InnerText);
            // Tags in the comments part are replaced as well.
            template = Docx(main => main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(new Comment(Paragraph("x <#exp value=\"1\"> y")) { Id = "0" }), "body");
            using (var report = Run(template))
            using (var document = Open(report))
                Assert.Equal("x 1 y", document.MainDocumentPart.WordprocessingCommentsPart.Comments.InnerText);
        }

        [Fact]
        public void FunctionsOfTheReportWorkThroughTheEngine()
        {
            Save("greeting.docx", Docx("<#parameter inputname=\"who\">Hi <#exp value==\"[who]\">"));
            // reporttemplatedata reads the saved bytes, and the subreport takes them through
            // templatedata instead of a path.
            var template = Docx("<#var name=\"t\" value==\"reporttemplatedata('/greeting.docx')\">",
                "<#exp value==\"reportname()\">", "<#subreport templatedata==\"[t]\" who=\"Al\">");
            var context = Context();
            using (var report = new WordReport("/main.docx", null, new DataFile(template), null, context))
                Assert.Equal("main\nHi Al", Text(report));
            // Loaded templates are recorded in the context, keyed by their path.
            Assert.True(context.loadedTemplates.ContainsKey("/greeting.docx"));
            // dynamicwordreport pairs the name array with the value array, so who receives Bo.
            Assert.Equal("A\nHi Bo\nZ", Text(Docx("A", "<#subreport templatedata==\"dynamicwordreport('/greeting.docx', Array('who'), Array('Bo'))\">", "Z")));
            Assert.Contains("takes 0 arguments, not 1", Error(() => Run(Docx("<#exp value==\"reportname(1)\">"))));
        }

        [Fact]
        public void MissingTemplateGivesErrorNamingIt()
        {
            // There is no template data and no file at the path, and the error names the path.
            Assert.Contains("/nothere.docx", Error(() => new WordReport("/nothere.docx", null, null, null, Context())));
        }

        [Fact]
        public void ExpressionErrorsNameTheExpressionOrTheTag()
        {
            // A parse error quotes the expression, while an evaluation error, here an undeclared
            // [a], quotes the whole tag.
            Assert.Contains("Syntax error in expression \"1 +\"", Error(() => Run(Docx("<#exp value==\"1 +\">"))));
            Assert.Contains("(Tag: <#exp value==\"[a]\">)", Error(() => Run(Docx("<#exp value==\"[a]\">"))));
        }
    }
}
