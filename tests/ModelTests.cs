/*
 * Checks tags that read objects, attributes and relations from a model loaded through
 * Context(MODEL). Report runs plain paragraphs against that model and returns their text. The
 * image and stored-template tests also place files in Store that the model refers to.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.DynamicWordReports;
using System.IO;
using System.Linq;
using Xunit;
using static DynamicWordReports.Tests.Templates;
using Color = System.Drawing.Color;

namespace DynamicWordReports.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// a (size 3) has children b and c; b (size 2) and c (size 5) each have child d. d has no
        /// attributes, graph or data.
        /// </summary>
        const string MODEL =
            "<object id=\"a\" name=\"Alpha\" type=\"Process\" graph=\"a.png\" data=\"stored.docx\"><attribute name=\"size\" value=\"3\"/>" +
            "<relation name=\"child\" target=\"b\"/><relation name=\"child\" target=\"c\"/></object>" +
            "<object id=\"b\" name=\"Beta\" type=\"Sub\"><attribute name=\"size\" value=\"2\"/><relation name=\"child\" target=\"d\"/></object>" +
            "<object id=\"c\" name=\"Gamma\" type=\"Sub\"><attribute name=\"size\" value=\"5\"/><relation name=\"child\" target=\"d\"/></object>" +
            "<object id=\"d\" name=\"Delta\" type=\"Leaf\"/>";

        static string Report(params string[] paragraphs) => Text(Docx(paragraphs), null, Context(MODEL));

        [Fact]
        public void AttributeOfOneObject()
        {
            // An empty object id prints nothing between the brackets. The expression receives the
            // attribute as [value], so size 3 gives 3 * 2 = 6.
            Assert.Equal("Alpha [] 6", Report("<#attribute object=\"a\" attribute=\"name\"> [<#att object=\"\" attribute=\"name\">] <#att object=\"a\" attribute=\"size\" expression=\"[value] * 2\">"));
        }

        [Fact]
        public void AttributeOfSeveralObjectsSortedJoinedAndThroughAnExpression()
        {
            // Without sortby, the objects come out as a, b, c (sizes 3, 2, 5), not in the listed
            // order c, a, b.
            Assert.Equal("3, 2, 5", Report("<#att object=\"c,a,b\" attribute=\"size\" separator=\", \">"));
            // Sorting by size DESC gives c (5), then a (3).
            Assert.Equal("5;3", Report("<#att object=\"a,c\" attribute=\"size\" sortby=\"size DESC\" separator=\";\">"));
            Assert.Equal("30;20", Report("<#att object=\"a,b\" attribute=\"size\" expression=\"[value] * 10\" separator=\";\">"));
        }

        [Fact]
        public void AttributeFollowsRelations()
        {
            // One hop gives Beta and Gamma. Two hops reach d through both of them, yet Delta is
            // printed only once.
            Assert.Equal("Beta, Gamma / Delta", Report("<#att object=\"a\" attribute=\"name\" followrelations=\"child\" separator=\", \"> / <#att object=\"a\" attribute=\"name\" followrelations=\"child,child\">"));
        }

        [Fact]
        public void ImageFromAGraphOrNoImageMessage()
        {
            // The file is named after a's graph attribute. a yields an image with no text, and d,
            // which has no graph, yields the message; only one Drawing appears.
            File.WriteAllBytes(Path.Combine(Store, "a.png"), Png(10, 10, 96, Color.Blue));
            using (var report = Run(Docx("<#image object=\"a\">", "<#image object=\"d\" noimagemessage=\"No graph\">"), null, Context(MODEL)))
            {
                Assert.Equal("\nNo graph", Text(report));
                using (var document = Open(report))
                    Assert.Single(document.MainDocumentPart.Document.Body.Descendants<Drawing>());
            }
        }

        [Fact]
        public void LoopOverAQueryWithCriteriaAndSortBy()
        {
            Save("object.docx", Docx("<#par inputname=\"id\"><#par inputname=\"title\"><#exp value==\"[id] + ':' + [title]\">"));
            // Quotes inside tag attributes are escaped with a backslash. a's children are narrowed
            // to type Sub and sorted by name descending, giving Gamma then Beta. name is passed to
            // the template as title, and the object id goes to loopparameter id.
            Assert.Equal("c:Gamma\nb:Beta", Report("<#loop query=\"[a].child\" criteria=\"type=\\\"Sub\\\"\" sortby=\"name DESC\" attributes=\"name as=\\\"title\\\"\" loopparameter=\"id\" template=\"object.docx\">"));
            // The criteria exclude c, whose size is 5, so only b remains.
            Assert.Equal("b:Beta", Report("<#loop query=\"Sub\" criteria=\"size<>\\\"5\\\" AND type=\\\"Sub\\\"\" attributes=\"name as=\\\"title\\\"\" loopparameter=\"id\" template=\"object.docx\">"));
        }

        [Fact]
        public void DatasetFromAQuery()
        {
            Save("sized.docx", Docx("<#par inputname=\"name\"><#par inputname=\"size\"><#exp value==\"[name] + ' ' + [size]\">"));
            // The row template reads the columns by their attribute names, name and size, giving
            // one row per child of a.
            Assert.Equal("Beta 2\nGamma 5", Report("<#dataset data==\"From('[a].child', '', 'name', 'name,size')\" rowtemplate=\"sized.docx\">"));
        }

        [Fact]
        public void TemplateStoredAsAnObjectsData()
        {
            Save("stored.docx", Docx("Stored <#exp value==\"reportname()\">"));
            // No path and no template bytes are given, only object id "a". The template comes from
            // a's data attribute, stored.docx, so reportname() gives "stored".
            using (var report = new WordReport(null, "a", null, null, Context(MODEL)))
                Assert.Equal("Stored stored", Text(report));
        }
    }
}
