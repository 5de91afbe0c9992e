/*
 * Builds small Word templates in memory for the tests, stores them in a temporary folder, runs
 * reports over them and reads the results back. Context points a report context at Store, and can
 * also point it at a model file. Save writes subtemplates into Store under a name with a leading
 * slash, which is the form tags and reports refer to. Run wraps template bytes in a DataFile and
 * creates a WordReport, and Text opens the result and joins its paragraph text. A subtemplate must
 * be saved before a report that refers to it is run.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.ExpressionLanguage;
using System;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace DynamicWordReports.Tests
{
    /// <summary>
    /// Templates made in the tests, a templates folder for them and the reports' text.
    /// </summary>
    public static class Templates
    {
        /// <summary>
        /// A new GUID is used for each test process, so separate runs do not share templates. Every
        /// test class in one run saves into this same folder, so a name saved twice is overwritten
        /// by the later write.
        /// </summary>
        public static readonly string Store = Path.Combine(Path.GetTempPath(), "dwr-tests-" + Guid.NewGuid().ToString("N"));

        public static DynamicWordReportsContext Context(string model = null)
        {
            // The folder is created here as well as in Save, because a context may be made before
            // anything has been saved.
            Directory.CreateDirectory(Store);
            var settings = new Dictionary<string, string>() { { "dwrtemplatesphysicalpath", Store } };
            if (model != null)
            {
                // The text is wrapped in a <model> root, so callers pass only the object elements.
                // Each call that has a model rewrites the same model.xml.
                File.WriteAllText(Path.Combine(Store, "model.xml"), "<model>" + model + "</model>");
                settings["webservicesmodelfile"] = Path.Combine(Store, "model.xml");
            }
            return new DynamicWordReportsContext(settings);
        }

        /// <summary>
        /// A document with a paragraph for each text; "|" splits a paragraph into runs.
        /// </summary>
        public static byte[] Docx(params string[] paragraphs) => Docx(null, paragraphs);

        /// <summary>
        /// extra runs after the body is set and before the package is disposed, so it can add parts
        /// (styles, headers, comments) or append to the body. The bytes are read only after the
        /// using block ends, because the package is written to the stream when it is disposed.
        /// </summary>
        public static byte[] Docx(Action<MainDocumentPart> extra, params string[] paragraphs)
        {
            using (var stream = new MemoryStream())
            {
                using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                {
                    var main = document.AddMainDocumentPart();
                    main.Document = new Document(new Body(paragraphs.Select(Paragraph)));
                    extra?.Invoke(main);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Each piece between bars becomes its own run. A piece with leading or trailing whitespace
        /// gets xml:space="preserve" so the spaces are kept. For example, "before |&lt;#ex|p" gives
        /// the runs "before " (preserved), "&lt;#ex" and "p".
        /// </summary>
        public static Paragraph Paragraph(string text) =>
            new Paragraph(text.Split('|').Select(t => new Run(t.Trim() == t ? new Text(t) : new Text(t) { Space = SpaceProcessingModeValues.Preserve })));

        /// <summary>
        /// Adds a character style "Strong" and a paragraph style whose name is "Heading 1" but
        /// whose id is "Heading1". This lets tests check that a style looked up by name ends up
        /// referenced by its id.
        /// </summary>
        public static void Styles(MainDocumentPart main) =>
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
                new Style(new StyleName() { Val = "Strong" }) { Type = StyleValues.Character, StyleId = "Strong" },
                new Style(new StyleName() { Val = "Heading 1" }) { Type = StyleValues.Paragraph, StyleId = "Heading1" });

        public static string Save(string name, byte[] template)
        {
            Directory.CreateDirectory(Store);
            File.WriteAllBytes(Path.Combine(Store, name), template);
            return "/" + name;
        }

        /// <summary>
        /// The report path is fixed as "/report.docx", and the tests expect reportname() to give
        /// "report" for it. The default context has no model.
        /// </summary>
        public static WordReport Run(byte[] template, Dictionary<string, object> parameters = null, DynamicWordReportsContext context = null) =>
            new WordReport("/report.docx", null, new DataFile(template), parameters, context ?? Context());

        /// <summary>
        /// Opens a read-only copy of the report bytes; the caller disposes the document.
        /// </summary>
        public static WordprocessingDocument Open(WordReport report) =>
            WordprocessingDocument.Open(new MemoryStream(report.getContentAsByteArray()), false);

        public static WordprocessingDocument Open(byte[] content) =>
            WordprocessingDocument.Open(new MemoryStream(content), false);

        /// <summary>
        /// The body's paragraphs' text, a line each.
        /// </summary>
        public static string Text(WordReport report)
        {
            // Descendants also reaches nested paragraphs. Paragraphs are joined with "\n", so an
            // empty paragraph shows up as an empty line, as in "\nNo graph".
            using (var document = Open(report))
                return string.Join("\n", document.MainDocumentPart.Document.Body.Descendants<Paragraph>().Select(p => p.InnerText));
        }

        public static string Text(byte[] template, Dictionary<string, object> parameters = null, DynamicWordReportsContext context = null)
        {
            using (var report = Run(template, parameters, context))
                return Text(report);
        }

        /// <summary>
        /// Arguments alternate name, value. An odd count throws on the last index, and a key that
        /// is not a string fails the cast.
        /// </summary>
        public static Dictionary<string, object> Parameters(params object[] pairs)
        {
            var parameters = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                parameters[(string)pairs[i]] = pairs[i + 1];
            return parameters;
        }

        /// <summary>
        /// Returns the full ToString of the exception, including any inner exceptions, so Contains
        /// can match a message at any depth. The assertion fails if nothing is thrown.
        /// </summary>
        public static string Error(Action action) => Assert.ThrowsAny<Exception>(action).ToString();

        /// <summary>
        /// The optional border is a frame two pixels wide, and dpi sets only the resolution
        /// metadata. On a 4×4 image every pixel satisfies x &lt; 2 or x &gt;= 2, so all of it would
        /// be border.
        /// </summary>
        public static byte[] Png(int width, int height, float dpi, Color color, Color? border = null)
        {
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.SetResolution(dpi, dpi);
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                        bitmap.SetPixel(x, y, border != null && (x < 2 || y < 2 || x >= width - 2 || y >= height - 2) ? border.Value : color);
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }
    }
}
