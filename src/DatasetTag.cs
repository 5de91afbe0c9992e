/*
 * Expands a dataset into the report by rendering an optional header template and then one row
 * template per dataset row, each as its own WordReport, and merging the results with
 * DocumentBuilder. The paragraph holding the tag is marked with a random id, the report is saved
 * and reloaded, and that paragraph is swapped for a DocumentBuilder insertion point. A second
 * BuildDocument call places the merged rows at that point, and the result replaces the report
 * content. This tag's parameters are copied into expressionArguments and into the extraParameters
 * map that every sub-report receives.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using V = DocumentFormat.OpenXml.Vml;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Wp = DocumentFormat.OpenXml.Wordprocessing;
using Wp14 = DocumentFormat.OpenXml.Office2010.Word.DrawingGroup;
using Wpc = DocumentFormat.OpenXml.Office2010.Word.DrawingCanvas;
using OpenXmlPowerTools;
namespace SELVANO.VelveTo.DynamicWordReports
{
    public class DatasetTag : TagBase
    {
        public DatasetTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
        {
            mandatoryParameters = new string[]{};
            // Only data and rowtemplate must be given and non-empty; everything else is optional.
            mandatoryNonEmptyParameters = new string[]{"data","rowtemplate"};
            optionalParameters = new string[]{"headertemplate","headertemplatedata","rowtemplatedata",VISIBLE_PARAMETER};
            // Defaults pair by position with optionalParameters: headertemplate becomes an empty
            // string, both template data files null, visibility "true".
            optionalParametersDefaultValues = new string[]{"",null,null,"true"};
        }
        public override void processTag()
        {
            try
            {
                //Set parameters
                object data = getParameterAsObject("data");
                // Template names are trimmed before being resolved to paths; a null name stays
                // null.
                string headerTemplate = getParameterAsString("headertemplate");
                if (headerTemplate!=null)
                    headerTemplate=headerTemplate.Trim();
                DataFile headerTemplateData = getParameterAsDataFile("headertemplatedata");
                string rowTemplate = getParameterAsString("rowtemplate");
                if (rowTemplate!=null)
                    rowTemplate=rowTemplate.Trim();
                DataFile rowTemplateData = getParameterAsDataFile("rowtemplatedata");
                //Check data
                if (!(data is DataSet))
                    throw new Exception("Data was not of type Dataset");
                DataSet dataset = (DataSet)data;

                List<Source> sources = new List<Source>();

                // extraParameters is the one map handed to the header report and to every row
                // report; row values below are written into it, so keys from earlier rows persist
                // and a column name equal to a tag parameter overrides that parameter.
                Dictionary<string, object> extraParameters = new Dictionary<string, object>();
                foreach (string key in parameters.Keys)
                {
                    expressionArguments[key] = parameters[key];
                    extraParameters[key] = parameters[key];
                }
                // The header is rendered only when a header template name or non-empty header data
                // is given. Column names become 1-based keys: columns Name and Age give
                // columnheader_1 = Name and columnheader_2 = Age.
                if (!String.IsNullOrEmpty(headerTemplate) || (headerTemplateData!=null && headerTemplateData.size()>0))
                {
                    for (int i = 0; i < dataset.columnsCount(); i++)
                    {
                        extraParameters["columnheader_" + (i+1)] = dataset.getColumnName(i);
                    }
                    WordReport headerReport = new WordReport(getTemplateAbsolutePath(headerTemplate),null, headerTemplateData, extraParameters,this.context);
                    // An empty rendered header adds no source, so no blank section is merged.
                    if (!headerReport.isReportEmpty)
                    {
                        Source headerReportSource = new Source(new WmlDocument(null, headerReport.getContentAsByteArray()), true);
                        sources.Add(headerReportSource);
                    }
                }
                // rowNumber counts only rows whose report was not empty, so loopindex stays
                // consecutive: if row 0 renders empty, row 1 still sees loopindex 0.
                int rowNumber = 0;
                for (int i = 0; i < dataset.rowsCount(); i++)
                {
                    expressionArguments["loopindex"] = rowNumber;
                    extraParameters["loopindex"] = rowNumber;
                    for (int j = 0; j < dataset.columnsCount(); j++)
                    {
                        // Each cell is exposed both by column name and as column_N with 1-based N;
                        // getCell takes the column index first, then the row.
                        extraParameters[dataset.getColumnName(j)] = dataset.getCell(j,i);
                        extraParameters["column_" + (j+1)] = dataset.getCell(j,i);
                    }
                    WordReport rowReport = new WordReport(getTemplateAbsolutePath(rowTemplate),null, rowTemplateData, extraParameters,this.context);
                    if (!rowReport.isReportEmpty)
                    {
                        Source contentSource = new Source(new WmlDocument(null, rowReport.getContentAsByteArray()), true);
                        sources.Add(contentSource);
                        rowNumber++;
                    }
                }
                //Combine the header and row documents into one document
                WmlDocument rowDocument = DocumentBuilder.BuildDocument(sources);
                // The random hex id marks the tag's paragraph so it can be found again after the
                // report is serialized; it is stored as the paragraph mark's rsidRPr, which
                // assumes the text sits in a run directly inside a paragraph.
                string uniqueInsertPointId = QPRWSECommonFunctions.getRandomHexBinaryString();
                ((W.Paragraph) textElement.Parent.Parent).RsidParagraphMarkRevision = (HexBinaryValue)uniqueInsertPointId;
                // The marked document is saved before disposal so the bytes read next contain the
                // marker.
                report.document.MainDocumentPart.Document.Save();
                report.document.Dispose();

                WmlDocument finalDocument = new WmlDocument(null,report.getContentAsByteArray());
                report.Dispose();
                //Replace the paragraph containing the tag with an insertion point
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    memoryStream.Write(finalDocument.DocumentByteArray, 0, finalDocument.DocumentByteArray.Length);
                    using (WordprocessingDocument finalWord = WordprocessingDocument.Open(memoryStream, true))
                    {
                        // The first paragraph whose rsidRPr equals the marker is replaced by a
                        // PtOpenXml Insert element carrying the same id, which DocumentBuilder
                        // uses as the target for a Source built with that id.
                        var paragraphToInsertAfter = finalWord.MainDocumentPart.GetXDocument().Root.Descendants(OpenXmlPowerTools.W.p).Where(p => (string)p.Attributes(OpenXmlPowerTools.W.rsidRPr).FirstOrDefault() == uniqueInsertPointId).FirstOrDefault();
                        paragraphToInsertAfter.ReplaceWith(new XElement(PtOpenXml.Insert, new XAttribute("Id", uniqueInsertPointId)));
                        finalWord.MainDocumentPart.PutXDocument();
                    }
                    // The stream is read only after finalWord is disposed, so it holds the saved
                    // package with the insertion point.
                    finalDocument.DocumentByteArray = memoryStream.ToArray();
                }
                //Insert the row document into the report at the insertion point.
                sources = new List<Source>
                {
                    new Source(finalDocument,true),
                    new Source(new WmlDocument(null, rowDocument.DocumentByteArray), uniqueInsertPointId)
                };
                // The first source is the whole report; the second is the merged header and rows,
                // poured in at the insertion point in place of the tag paragraph.
                WmlDocument paragraphMovedDocument = DocumentBuilder.BuildDocument(sources);
                report.replaceReport(paragraphMovedDocument);
            }
            catch (Exception e)
            {
                // Any failure is rethrown together with the tag contents.
                throw new ContextException(null, "Tag", tagContents, e);
            }
        }

    }
}
