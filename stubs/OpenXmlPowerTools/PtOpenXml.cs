// Stand-in for the document merging library OpenXmlPowerTools, which no registry here serves:
// the XML names that the files use, and an XDocument kept with each part.
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Xml.Linq;

namespace OpenXmlPowerTools
{
    public static class PtOpenXml
    {
        public static readonly XNamespace pt = "http://powertools.codeplex.com/2011";
        public static readonly XName Insert = pt + "Insert";
    }

    public static class W
    {
        public static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XName p = w + "p", rsidRPr = w + "rsidRPr", sdt = w + "sdt", sdtPr = w + "sdtPr", tag = w + "tag", val = w + "val";
    }

    public static class C
    {
        public static readonly XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        public static readonly XName chart = c + "chart", ser = c + "ser", spPr = c + "spPr", title = c + "title", tx = c + "tx", rich = c + "rich",
            plotArea = c + "plotArea", idx = c + "idx", order = c + "order", v = c + "v", cat = c + "cat", val = c + "val",
            strLit = c + "strLit", numLit = c + "numLit", formatCode = c + "formatCode", ptCount = c + "ptCount", pt = c + "pt";
    }

    public static class A
    {
        public static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public static readonly XName bodyPr = a + "bodyPr", lstStyle = a + "lstStyle", p = a + "p", pPr = a + "pPr", defRPr = a + "defRPr",
            solidFill = a + "solidFill", schemeClr = a + "schemeClr", lumMod = a + "lumMod", lumOff = a + "lumOff", latin = a + "latin",
            ea = a + "ea", cs = a + "cs", r = a + "r", rPr = a + "rPr", t = a + "t";
    }

    public static class R
    {
        public static readonly XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XName id = r + "id";
    }

    public static class PtExtensions
    {
        /// <summary>
        /// The part's XML, read once and kept with the part until PutXDocument writes it back.
        /// </summary>
        public static XDocument GetXDocument(this OpenXmlPart part)
        {
            XDocument document = part.Annotation<XDocument>();
            if (document == null)
            {
                // An empty part makes XDocument.Load throw in this stub, whereas OpenXmlPowerTools
                // returns a new document with an XML declaration for it.
                using (Stream stream = part.GetStream())
                    document = XDocument.Load(stream);
                part.AddAnnotation(document);
            }
            return document;
        }

        public static void PutXDocument(this OpenXmlPart part)
        {
            XDocument document = part.GetXDocument();
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                document.Save(stream);
        }
    }
}
