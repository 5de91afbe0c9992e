/*
 * Exercises the link, image and embedded-file tags by running generated templates with DataFile
 * parameters built from PNG or docx bytes and opening the resulting report. Pictures and Content
 * read the report's parts back as bytes so that tests compare them with the input. Sizes are
 * checked in EMU, 914400 to the inch and 9525 to a pixel at 96 dpi. Two tests put an existing
 * picture or OLE object in the following paragraph to check that replace overwrites it in place.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.ExpressionLanguage;
using System.IO;
using System.Linq;
using Xunit;
using static DynamicWordReports.Tests.Templates;
using A = DocumentFormat.OpenXml.Drawing;
using Color = System.Drawing.Color;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace DynamicWordReports.Tests
{
    public class ContentTagTests
    {
        /// <summary>
        /// Namespace declarations for the raw paragraph XML below, covering DrawingML pictures and
        /// VML shapes with OLE objects.
        /// </summary>
        const string NS = " xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"" +
            " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"" +
            " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"";

        /// <summary>
        /// Copies a part's stream into a byte array so Assert.Equal can compare it with the bytes
        /// that went in.
        /// </summary>
        static byte[] Content(OpenXmlPart part)
        {
            using (var stream = part.GetStream())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void LinkBecomesAHyperlinkOrIsRemoved()
        {
            // The second link has an empty address and is expected to disappear with its text, so
            // the report text is just See A.
            using (var report = Run(Docx(Styles, "See <#link address=\"http://example.com/a b\" text=\"A\" screentip=\"tip\" style=\"Strong\">", "<#link address=\"\" text=\"B\">")))
            using (var document = Open(report))
            {
                var hyperlink = document.MainDocumentPart.Document.Body.Descendants<Hyperlink>().Single();
                Assert.Equal("A", hyperlink.InnerText);
                Assert.Equal("tip", hyperlink.Tooltip.Value);
                Assert.Equal("Strong", hyperlink.Descendants<RunStyle>().Single().Val.Value);
                // The hyperlink's r:id must resolve to an external relationship in the main part.
                var relationship = document.MainDocumentPart.HyperlinkRelationships.Single(r => r.Id == hyperlink.Id);
                Assert.True(relationship.IsExternal);
                // The space in the address is expected percent-encoded as %20 in the stored URI.
                Assert.Equal("http://example.com/a%20b", relationship.Uri.AbsoluteUri);
                Assert.Equal("See A", Text(report));
            }
        }

        /// <summary>
        /// The pictures' sizes and contents in the report.
        /// </summary>
        static (DW.Extent[] extents, byte[][] contents) Pictures(string tag, byte[] png, byte[] template = null)
        {
            using (var report = Run(template ?? Docx("<#par inputname=\"img\">" + tag), Parameters("img", new DataFile(png))))
            using (var document = Open(report))
            {
                var main = document.MainDocumentPart;
                return (main.Document.Body.Descendants<DW.Extent>().ToArray(), main.Document.Body.Descendants<A.Blip>().Select(b => Content(main.GetPartById(b.Embed))).ToArray());
            }
        }

        /// <summary>
        /// Only the extents, for tests that check sizes alone.
        /// </summary>
        static DW.Extent[] Images(string tag, byte[] png) => Pictures(tag, png).extents;

        [Fact]
        public void ImageIsSizedFromItsDpiMaxWidthAndScaling()
        {
            var png = Png(96, 48, 96, Color.Red);
            var pictures = Pictures("<#image imagedata==\"[img]\">", png);
            Assert.Equal(png, pictures.contents.Single());
            var extent = pictures.extents.Single();
            // 96 by 48 pixels at 96 dpi are one inch by half an inch, 914400 by 457200 EMU.
            Assert.Equal(914400L, extent.Cx.Value);
            Assert.Equal(457200L, extent.Cy.Value);
            // A maxwidth of 1.27 caps the width at half an inch, 457200 EMU, which matches
            // centimetres; the last case expects a quarter of an inch, 228600 EMU.
            Assert.Equal(457200L, Images("<#image imagedata==\"[img]\" maxwidth=\"1.27\">", Png(96, 48, 96, Color.Red)).Single().Cx.Value);
            Assert.Equal(228600L, Images("<#image imagedata==\"[img]\" maxwidth=\"2.54\" scaling==\"25\">", Png(96, 48, 192, Color.Red)).Single().Cx.Value);
        }

        [Fact]
        public void ImageIsCropped()
        {
            // A ten-pixel square with a blue margin, cropped either by that colour or by fixed
            // amounts.
            var bordered = Png(10, 10, 96, Color.Red, Color.FromArgb(0, 0, 255));
            // Cropping the blue margins leaves 6 pixels across, 6 times 9525 EMU.
            Assert.Equal(6 * 9525L, Images("<#image imagedata==\"[img]\" crop=\"true\" backgroundcolor=\"0000ff\">", bordered).Single().Cx.Value);
            // Cutting 2 from the top and left only leaves 8 pixels across.
            Assert.Equal(8 * 9525L, Images("<#image imagedata==\"[img]\" croptop=\"2\" cropleft=\"2\">", bordered).Single().Cx.Value);
            // The three-digit colour form is refused with this message.
            Assert.Contains("backgroundcolor is not defined properly", Error(() => Images("<#image imagedata==\"[img]\" crop=\"true\" backgroundcolor=\"00f\">", bordered)));
        }

        [Fact]
        public void ImageReplacesThePictureInTheNextParagraph()
        {
            var template = Docx(main =>
            {
                // The old picture is a 2 by 2 PNG under rIdImg, which the blip in the paragraph
                // below embeds.
                var image = main.AddImagePart(ImagePartType.Png, "rIdImg");
                using (var stream = new MemoryStream(Png(2, 2, 96, Color.White)))
                    image.FeedData(stream);
                main.Document.Body.Append(new Paragraph("<w:p" + NS + "><w:r><w:t>old</w:t></w:r><w:r><w:drawing><wp:inline><wp:extent cx=\"1\" cy=\"1\"/><wp:docPr id=\"5\" name=\"p\"/>" +
                    "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"5\" name=\"p\"/><pic:cNvPicPr/></pic:nvPicPr>" +
                    "<pic:blipFill><a:blip r:embed=\"rIdImg\"/></pic:blipFill><pic:spPr><a:xfrm><a:ext cx=\"1\" cy=\"1\"/></a:xfrm></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>"));
            }, "<#par inputname=\"img\"><#image imagedata==\"[img]\" replace=\"true\">");
            // After replacement, the only picture is expected to hold this PNG at one inch wide.
            var png = Png(96, 96, 96, Color.Red);
            var pictures = Pictures(null, png, template);
            Assert.Equal(914400L, pictures.extents.Single().Cx.Value);
            Assert.Equal(png, pictures.contents.Single());
            // Without a following paragraph that holds a picture, replace fails with this message.
            Assert.Contains("Paragraph after Image tag was not found", Error(() => Images("<#image imagedata==\"[img]\" replace=\"true\">", Png(2, 2, 96, Color.Red))));
        }

        [Fact]
        public void EmptyImageWritesTheNoImageMessage()
        {
            // A zero-length file yields the noimagemessage text in place of the tag, between the
            // template's own brackets.
            Assert.Equal("[No image]", Text(Docx("<#par inputname=\"img\">[<#image imagedata==\"[img]\" noimagemessage=\"No image\">]"), Parameters("img", new DataFile(new byte[0]))));
        }

        const string DOCX = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

        [Fact]
        public void EmbeddedFileIsAddedShownByItsIconOrRemoved()
        {
            byte[] file = Docx("inner"), icon = Png(32, 32, 96, Color.Green);
            // The second paragraph embeds a zero-length file and is expected to keep only its
            // brackets.
            var template = Docx("<#par inputname=\"file\"><#par inputname=\"icon\"><#embeddedfile filedata==\"[file]\" contenttype=\"" + DOCX + "\" icondata==\"[icon]\">",
                "[<#embeddedfile filedata==\"[empty]\" contenttype=\"" + DOCX + "\"><#par inputname=\"empty\">]");
            using (var report = Run(template, Parameters("file", new DataFile(file), "icon", new DataFile(icon), "empty", new DataFile(new byte[0]))))
            using (var document = Open(report))
            {
                var main = document.MainDocumentPart;
                // Single shows that the empty file added no OLE object.
                var ole = main.Document.Body.Descendants<DocumentFormat.OpenXml.Vml.Office.OleObject>().Single();
                Assert.IsType<EmbeddedPackagePart>(main.GetPartById(ole.Id));
                // The docx content type is expected to give the Word.Document.12 program id.
                Assert.Equal("Word.Document.12", ole.ProgId.Value);
                Assert.Equal(file, Content(main.GetPartById(ole.Id)));
                var imageData = main.Document.Body.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Single();
                Assert.Equal(icon, Content(main.GetPartById(imageData.RelationshipId)));
                // The icon shape is sized from the 32 by 32 icon.
                Assert.Contains("width:32px;height:32px", ((DocumentFormat.OpenXml.Vml.Shape)imageData.Parent).Style.Value);
                // The first paragraph holds only the object, so the text is a paragraph break
                // followed by the second paragraph's brackets.
                Assert.Equal("\n[]", Text(report));
            }
        }

        [Fact]
        public void EmbeddedFileReplacesTheObjectInTheNextParagraph()
        {
            byte[] file = Docx("new"), icon = Png(16, 8, 96, Color.Green);
            var template = Docx(main =>
            {
                var package = main.AddEmbeddedPackagePart(DOCX);
                using (var stream = new MemoryStream(Docx("old")))
                    package.FeedData(stream);
                // AddEmbeddedPackagePart picks its own id; renaming it to rIdOle lets the
                // OLEObject's r:id in the paragraph resolve.
                main.ChangeIdOfPart(package, "rIdOle");
                // The icon part is left without data; the test expects the new icon to be written
                // into it.
                main.AddImagePart(ImagePartType.Png, "rIdIcon");
                main.Document.Body.Append(new Paragraph("<w:p" + NS + "><w:r><w:object><v:shape id=\"s1\" style=\"width:1px;height:1px\"><v:imagedata r:id=\"rIdIcon\"/></v:shape>" +
                    "<o:OLEObject Type=\"Embed\" ProgID=\"Word.Document.12\" ShapeID=\"s1\" DrawAspect=\"Icon\" ObjectID=\"_1\" r:id=\"rIdOle\"/></w:object></w:r></w:p>"));
            }, "<#par inputname=\"file\"><#par inputname=\"icon\"><#embeddedfile filedata==\"[file]\" contenttype=\"" + DOCX + "\" icondata==\"[icon]\" replace=\"true\">");
            using (var report = Run(template, Parameters("file", new DataFile(file), "icon", new DataFile(icon))))
            using (var document = Open(report))
            {
                var main = document.MainDocumentPart;
                // Replacement keeps the relationship ids and overwrites the bytes of both parts.
                Assert.Equal(file, Content(main.GetPartById("rIdOle")));
                Assert.Equal(icon, Content(main.GetPartById("rIdIcon")));
                // The shape's style takes the new icon's 16 by 8 size.
                Assert.Contains("width:16px;height:8px", main.Document.Body.Descendants<DocumentFormat.OpenXml.Vml.Shape>().Single().Style.Value);
            }
        }
    }
}
