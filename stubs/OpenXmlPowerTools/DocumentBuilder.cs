// Stand-in for the document merging library OpenXmlPowerTools: builds one document from
// several, the first being the base, the others put at an insert point or at the end.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenXmlPowerTools
{
    public class WmlDocument
    {
        public string FileName;
        public byte[] DocumentByteArray { get; set; }

        public WmlDocument(string fileName, byte[] byteArray)
        {
            FileName = fileName;
            DocumentByteArray = byteArray;
        }

        public void WriteByteArray(Stream stream)
        {
            stream.Write(DocumentByteArray, 0, DocumentByteArray.Length);
        }
    }

    public class Source
    {
        public WmlDocument WmlDocument;
        /// <summary>
        /// This stub never reads KeepSections: every source after the first loses its body-level
        /// section properties. OpenXmlPowerTools keeps a source's sections when KeepSections is
        /// true.
        /// </summary>
        public bool KeepSections;
        public string InsertId;

        public Source(WmlDocument source, bool keepSections)
        {
            WmlDocument = source;
            KeepSections = keepSections;
        }

        public Source(WmlDocument source, string insertId)
        {
            WmlDocument = source;
            InsertId = insertId;
        }
    }

    public static class DocumentBuilder
    {
        public static WmlDocument BuildDocument(List<Source> sources)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                if (sources.Count == 0)
                {
                    using (WordprocessingDocument empty = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                        empty.AddMainDocumentPart().Document = new Document(new Body());
                    return new WmlDocument(null, stream.ToArray());
                }
                sources[0].WmlDocument.WriteByteArray(stream);
                using (WordprocessingDocument target = WordprocessingDocument.Open(stream, true))
                {
                    Body body = target.MainDocumentPart.Document.Body;
                    foreach (Source source in sources.Skip(1))
                    {
                        using (MemoryStream sourceStream = new MemoryStream(source.WmlDocument.DocumentByteArray))
                        using (WordprocessingDocument sourceDocument = WordprocessingDocument.Open(sourceStream, false))
                        {
                            List<OpenXmlElement> content = sourceDocument.MainDocumentPart.Document.Body.ChildElements
                                .Where(e => !(e is SectionProperties)).Select(e => e.CloneNode(true)).ToList();
                            copyReferences(sourceDocument.MainDocumentPart, target.MainDocumentPart, content);
                            copyStyles(sourceDocument.MainDocumentPart, target.MainDocumentPart);

                            OpenXmlElement insert = null;
                            if (source.InsertId != null)
                            {
                                insert = body.Descendants().FirstOrDefault(e => e.LocalName == PtOpenXml.Insert.LocalName && e.NamespaceUri == PtOpenXml.pt.NamespaceName && e.GetAttribute("Id", "").Value == source.InsertId);
                                if (insert == null)
                                    throw new Exception("Insert point \"" + source.InsertId + "\" was not found");
                            }
                            foreach (OpenXmlElement element in content)
                            {
                                if (insert != null)
                                    insert.InsertBeforeSelf(element);
                                else if (body.LastChild is SectionProperties)
                                    body.LastChild.InsertBeforeSelf(element);
                                else
                                    body.AppendChild(element);
                            }
                            insert?.Remove();
                        }
                    }
                }
                return new WmlDocument(null, stream.ToArray());
            }
        }

        /// <summary>
        /// Copies the parts and links that the content refers to, and points the content at the copies.
        /// </summary>
        private static void copyReferences(MainDocumentPart sourcePart, MainDocumentPart targetPart, List<OpenXmlElement> content)
        {
            Dictionary<string, string> newIds = new Dictionary<string, string>();
            foreach (OpenXmlElement element in content.SelectMany(e => e.Descendants().Prepend(e)))
            {
                foreach (OpenXmlAttribute attribute in element.GetAttributes().Where(a => a.NamespaceUri == R.r.NamespaceName))
                {
                    string id = attribute.Value;
                    if (!newIds.ContainsKey(id))
                    {
                        OpenXmlPart part = sourcePart.Parts.FirstOrDefault(p => p.RelationshipId == id)?.OpenXmlPart;
                        ReferenceRelationship link = sourcePart.HyperlinkRelationships.Cast<ReferenceRelationship>().Concat(sourcePart.ExternalRelationships).FirstOrDefault(r => r.Id == id);
                        if (part != null)
                            newIds[id] = targetPart.GetIdOfPart(targetPart.AddPart(part));
                        else if (link is HyperlinkRelationship)
                            newIds[id] = targetPart.AddHyperlinkRelationship(link.Uri, link.IsExternal).Id;
                        else if (link != null)
                            newIds[id] = targetPart.AddExternalRelationship(link.RelationshipType, link.Uri).Id;
                        else
                            newIds[id] = id;
                    }
                    element.SetAttribute(new OpenXmlAttribute(attribute.Prefix, attribute.LocalName, attribute.NamespaceUri, newIds[id]));
                }
            }
        }

        /// <summary>
        /// This stub merges only styles, and only those whose id the target lacks.
        /// OpenXmlPowerTools also merges numbering, fonts and other parts.
        /// </summary>
        private static void copyStyles(MainDocumentPart sourcePart, MainDocumentPart targetPart)
        {
            if (sourcePart.StyleDefinitionsPart == null || sourcePart.StyleDefinitionsPart.Styles == null)
                return;
            StyleDefinitionsPart targetStyles = targetPart.StyleDefinitionsPart ?? targetPart.AddNewPart<StyleDefinitionsPart>();
            if (targetStyles.Styles == null)
                targetStyles.Styles = new Styles();
            foreach (Style style in sourcePart.StyleDefinitionsPart.Styles.Elements<Style>())
                if (!targetStyles.Styles.Elements<Style>().Any(s => s.StyleId == style.StyleId))
                    targetStyles.Styles.AppendChild(style.CloneNode(true));
        }
    }
}
