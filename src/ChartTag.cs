/*
 * Fills a chart content control in the Word template with rows from a DataSet, or with a fixed
 * sample when mock is true. processTag turns the parameters into a ChartData of category names,
 * series labels and one value array per series, then hands it to ChartUpdater. Before the update
 * it copies the template's c:ser elements; afterwards it copies each template series' shape
 * properties back over the regenerated series by position, then writes the title.
 * processVisibility instead removes the whole content control when visible is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using SELVANO.VelveTo.DynamicWordReports.ChartTool;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;
using ChartData = SELVANO.VelveTo.DynamicWordReports.ChartTool.ChartData;
using ChartDataType = SELVANO.VelveTo.DynamicWordReports.ChartTool.ChartDataType;
using ChartUpdater = SELVANO.VelveTo.DynamicWordReports.ChartTool.ChartUpdater;

namespace SELVANO.VelveTo.DynamicWordReports {
    /// <summary>
    /// Handles chart tag: [SELVANO.Chart(data=/expression/, cctag=/text/, title=/text/, categorycolumn=/text/, seriescolumns=/text/, serieslabels=/text/, visible=/'true'd~'false'/)]
    /// </summary>
    public class ChartTag : TagBase {

        /// <summary>
        /// cctag is the tag value of the content control holding the chart; defaults pair with
        /// optionalParameters by position, so visible defaults to true and mock to false.
        /// </summary>
        public ChartTag(WordReport report, DynamicWordReportsContext context)
            : base(report, context) {
            mandatoryParameters = new string[] {};
            mandatoryNonEmptyParameters = new string[] { "data", "cctag" };
            optionalParameters = new string[] { VISIBLE_PARAMETER, "title", "categorycolumn", "seriescolumns", "serieslabels", "mock" };
            optionalParametersDefaultValues = new string[] { "true", null, null, null, null, "false" };
        }

        /// <summary>
        /// SingleOrDefault throws when more than one content control carries the tag; when none
        /// does, the document is left unchanged.
        /// </summary>
        public override void processVisibility() {
            String ccTag = getParameterAsString("ccTag");
            if (!getParameterAsBoolean(VISIBLE_PARAMETER)) {
                // Find all metadata
                SdtElement element = report.document.MainDocumentPart.Document.Body.Descendants<SdtElement>()
                .Where(r => r.SdtProperties?.GetFirstChild<Tag>()?.Val == ccTag).SingleOrDefault();
                if (element != null) {
                    element.Parent.AppendChild(new Paragraph());  //at least one paragraph is needed in body
                    element.Remove(); //removes whole chart
                }
            }
        }

        /// <summary>
        /// Returns deep copies of the template's series and reports the chart relationship id
        /// through chartRid, which stays null when no content control has the tag or it holds no
        /// c:chart. Only the first matching content control is used. The copies are detached from
        /// the part's XML, so they keep the template formatting whatever ChartUpdater later
        /// changes.
        /// </summary>
        private List<XElement> getTemplateSeries(WordprocessingDocument doc, String ccTag, ref String chartRid) {
            List<XElement> res = new List<XElement>();
            ChartPart chartPart = null;
            MainDocumentPart mainPart = doc.MainDocumentPart;

            XElement sdt = mainPart.GetXDocument().Descendants(W.sdt)
                .FirstOrDefault(sdtx => (string)sdtx.Elements(W.sdtPr).Elements(W.tag).Attributes(W.val).FirstOrDefault() == ccTag);
            if (sdt != null) {
                chartRid = (string)sdt.Descendants(C.chart).Attributes(R.id).FirstOrDefault();
                if (chartRid != null) {
                    chartPart = (ChartPart)mainPart.GetPartById(chartRid);
                }
            }
            if (chartPart != null) {
                foreach (XElement ser in chartPart.GetXDocument().Root.Descendants(C.ser).ToList()) {
                    //c:ser -elements contain series information
                    res.Add(new XElement(ser));
                }
            }
            return res;
        }

        /// <summary>
        /// Unlike getTemplateSeries this returns the live c:ser elements of the part's XDocument,
        /// so replacing their children edits the chart part itself.
        /// </summary>
        private List<XElement> getReportSeries(WordprocessingDocument doc, String chartRid) {
            List<XElement> res = new List<XElement>();
            ChartPart template = (ChartPart)doc.MainDocumentPart.GetPartById(chartRid);
            if (template != null) {
                //c:ser -elements contain series information
                res = template.GetXDocument().Root.Descendants(C.ser).ToList();
            }
            return res;
        }

        /// <summary>
        /// DateTime categories become OLE Automation date numbers in invariant culture, e.g.
        /// midnight on 1 January 2020 gives 43831; every row must then hold a DateTime for the cast
        /// to succeed, since the type is judged from row 0. Other values use Convert.ToString.
        /// </summary>
        private String[] getCategoryNames(int col, ChartDataType catType, DataSet data) {
            String[] res = new String[data.rowsCount()];
            for (int row = 0; row < data.rowsCount(); row++) {
                if (catType == ChartDataType.DateTime) {
                    DateTime dt = (DateTime)data.getCell(col, row);
                    res[row] = dt.ToOADate().ToString(CultureInfo.InvariantCulture);
                } else
                    res[row] = Convert.ToString(data.getCell(col, row));
            }
            return res;
        }

        /// <summary>
        /// The type is judged from the first row only; with no rows, or a null in row 0, it falls
        /// back to String.
        /// </summary>
        private ChartDataType getCategoryDataType(int categoryColumn, DataSet data) {
            if (data.rowsCount() == 0)
                return ChartDataType.String;
            object val = data.getCell(categoryColumn, 0);
            Type t = val == null ? typeof(String) : val.GetType();

            // Only Int32 and double count as numbers; other numeric types such as long or decimal
            // fall through to String.
            if (t.Equals(typeof(Int32)) || t.Equals(typeof(double)))
                return ChartDataType.Number;
            if (val is DateTime)
                return ChartDataType.DateTime;
            return ChartDataType.String;
        }


        private double[][] getValues(String[] seriesColumns, DataSet data) {
            // One array per series column, in the order given; null cells become NaN.
            double[][] res = new double[seriesColumns.Length][];
            int dataIndex = 0;
            foreach (String seriesColumn in seriesColumns) {
                int col = data.getColumnNumber(seriesColumn);
                res[dataIndex] = new double[data.rowsCount()];
                for (int row = 0; row < data.rowsCount(); row++) {
                    object val = data.getCell(col, row);
                    if (val == null)
                        res[dataIndex][row] = double.NaN;
                    else
                        res[dataIndex][row] = Convert.ToDouble(val);
                }
                dataIndex++;
            }
            return res;
        }

        /// <summary>
        /// Sample used when mock is true: category column cat plus four numeric series over three
        /// quarters; the null in Q3 becomes NaN in getValues.
        /// </summary>
        private DataSet getDataSetMock() {
            DataSet mock = new DataSet(new string[] { "cat", "Opel", "Volvo", "Toyota", "Peugeot" });
            
            object[] row = new object[] { "Q1", 1, 2, 3, 4 };
            mock.addRow(row);

            row = new object[] { "Q2", 5, 6, 7, 8 };
            mock.addRow(row);

            row = new object[] { "Q3", null, 10, 11, 12 };
            mock.addRow(row);
            return mock;
        }


        /// <summary>
        /// The DataArray cast relies on the type check the caller already made; items use invariant
        /// culture, so 2.5 stays 2.5 regardless of locale.
        /// </summary>
        private string[] convertToArrayOfStrings(object obj, String paramName) {
            string[] res = new string[ ((DataArray)obj).count()];
            for (int i = 0; i < res.Length; i++)
                res[i] = Convert.ToString(((DataArray)obj).getItem(i), CultureInfo.InvariantCulture);
            return res;
        }

        /// <summary>
        /// Changes only the first c:title; a chart without one gets no title whatever the parameter
        /// says. An existing c:tx keeps its formatting and only its first a:t text is replaced;
        /// without c:tx a rich-text block is built from scratch.
        /// </summary>
        private static void setChartTitle(WordprocessingDocument doc, String title, string chartRid) {
            ChartPart template = (ChartPart)doc.MainDocumentPart.GetPartById(chartRid);
            XElement theTitle = template.GetXDocument().Root.Descendants(C.title).FirstOrDefault();
            if (theTitle == null) {
                return;
            }
            XElement txElem = theTitle.Descendants(C.tx).FirstOrDefault();
            if (txElem == null) {
                XElement tx = new XElement(C.tx);
                theTitle.Add(tx);
                XElement rich = new XElement(C.rich);
                tx.Add(rich);
                // The generated block sets default title formatting: sz 1400 is in hundredths of a
                // point, so 14 pt, not bold or italic, in theme text colour tx1 with lumMod 65000
                // and lumOff 35000, which are 65% and 35% in thousandths of a percent, and the
                // theme minor fonts.
                XElement bodyPr = new XElement(A.bodyPr,
                    new XAttribute("rot", "0"),
                    new XAttribute("spcFirstLastPara", "1"),
                    new XAttribute("vertOverflow", "ellipsis"),
                    new XAttribute("vert", "horz"),
                    new XAttribute("wrap", "square"),
                    new XAttribute("anchor", "ctr"),
                    new XAttribute("anchorCtr", "1"));
                rich.Add(bodyPr);
                XElement lstStyle = new XElement(A.lstStyle);
                rich.Add(lstStyle);
                XElement p = new XElement(A.p);
                rich.Add(p);
                XElement pPr = new XElement(A.pPr);
                p.Add(pPr);
                XElement defRPr = new XElement(A.defRPr,
                    new XAttribute("sz", "1400"),
                    new XAttribute("b", "0"),
                    new XAttribute("i", "0"),
                    new XAttribute("u", "none"),
                    new XAttribute("strike", "noStrike"),
                    new XAttribute("kern", "1200"),
                    new XAttribute("spc", "0"),
                    new XAttribute("baseline", "0"));
                pPr.Add(defRPr);
                XElement solidFill = new XElement(A.solidFill);
                defRPr.Add(solidFill);
                XElement schemeClr = new XElement(A.schemeClr, new XAttribute("val", "tx1"));
                solidFill.Add(schemeClr);
                XElement lumMod = new XElement(A.lumMod, new XAttribute("val", "65000"));
                schemeClr.Add(lumMod);
                XElement lumOff = new XElement(A.lumOff, new XAttribute("val", "35000"));
                schemeClr.Add(lumOff);
                XElement latin = new XElement(A.latin, new XAttribute("typeface", "+mn-lt"));
                defRPr.Add(latin);
                XElement ea = new XElement(A.ea, new XAttribute("typeface", "+mn-ea"));
                defRPr.Add(ea);
                XElement cs = new XElement(A.cs, new XAttribute("typeface", "+mn-cs"));
                defRPr.Add(cs);
                XElement r = new XElement(A.r);
                p.Add(r);
                XElement rPr = new XElement(A.rPr, new XAttribute("lang", "fi-FI"));
                r.Add(rPr);
                XElement theText = new XElement(A.t);
                theText.Value = title;
                r.Add(theText);
            } else {
                txElem.Descendants(A.t).FirstOrDefault().Value = title;
            }
            // PutXDocument writes the edited XML back into the chart part.
            template.PutXDocument();
        }

        /// <summary>
        /// Series are paired by position, template series 0 with report series 0 and so on. Where
        /// both have a direct c:spPr child, the report's shape properties are replaced by the
        /// template's, so series colours chosen in the template survive the update. Template series
        /// without c:spPr, and report series beyond the template's count, keep what ChartUpdater
        /// produced.
        /// </summary>
        private void transferSeriesSettings(List<XElement> settingsInTemplate, List<XElement> settingsInReport, String chartRId) {
            if (settingsInTemplate.Count == 0 || settingsInReport.Count == 0) {
                return;
            }

            int index = 0;
            foreach (XElement s in settingsInTemplate) {
                //find first instance of c:spPr in c:ser element "s", in which series are defined in chart part c:ser element
                XElement spPr = s.Elements(C.spPr).FirstOrDefault();
                if (spPr != null) {
                    XElement serInReport = settingsInReport.ElementAtOrDefault(index);
                    if (serInReport != null) {
                        XElement spPrReport = serInReport.Elements(C.spPr).FirstOrDefault();
                        if (spPrReport != null) {
                            spPrReport.ReplaceWith(spPr);
                        }
                    }
                }
                // index advances even for skipped template series, so positions stay aligned.
                index++;
            }
            ((ChartPart)report.document.MainDocumentPart.GetPartById(chartRId)).PutXDocument();  //save changes
        }

        public override void processTag() {
            try {
                String ccTag = getParameterAsString("cctag");
                String title = getParameterAsString("title");
                DataSet data;
                // Only the exact string true switches to the sample data; the data parameter is
                // then not read here.
                if(getParameterAsString("mock")=="true") {
                    data = getDataSetMock();
                }
                else {
                    object dataObj = getParameterAsObject("data");
                    if (!(dataObj is DataSet))
                        throw new Exception("Data was not of type Dataset");
                    data = (DataSet)dataObj;
                }
                String categoryColumnName = getParameterAsString("categorycolumn");
                // Without categorycolumn the first column, index 0, holds the categories.
                int categoryColumn = 0;
                if (categoryColumnName != null) {
                    categoryColumn = data.getColumnNumber(categoryColumnName);
                    if (categoryColumn == -1)
                        throw new Exception("Categorycolumn not found from data");
                }
                Object seriesColumnsObject = getParameterAsObject("seriescolumns");
                String[] seriesColumns;

                if (seriesColumnsObject != null) {
                    if (!(seriesColumnsObject is DataArray))
                        throw new Exception("\"seriescolumns\" parameter must contain array type of data");
                    seriesColumns = convertToArrayOfStrings(seriesColumnsObject, "seriescolumns");
                } else {
                    // Without seriescolumns, every column except the category becomes a series.
                    seriesColumns = new string[data.columnsCount() - 1];
                    // Columns cat, Opel, Volvo with category 0 give series Opel, Volvo; the array
                    // is one shorter than the column count because exactly one column is skipped.
                    int col = 0;
                    for (int i = 0; i < data.columnsCount(); i++) {
                        if (i != categoryColumn)
                            seriesColumns[col++] = data.getColumnName(i);
                    }
                }

                //read series labels
                Object seriesLabelsObject = getParameterAsObject("serieslabels");
                String[] seriesLabels;

                if (seriesLabelsObject != null) {
                    if (!(seriesLabelsObject is DataArray))
                        throw new Exception("\"serieslabels\" parameter must contain array type of data");
                    seriesLabels = convertToArrayOfStrings(seriesLabelsObject, "serieslabels");
                    // Labels become the series names in the same order, so their count must equal
                    // the series count.
                    if (seriesLabels.Length != seriesColumns.Length)
                        throw new Exception("Number of serieslabels (" + seriesLabels.Length + ") and seriescolumns (" + seriesColumns.Length + ") do not match");
                } else {
                    // Without serieslabels the column names double as labels.
                    seriesLabels = new string[seriesColumns.Length];
                    seriesColumns.CopyTo(seriesLabels, 0);
                }


                double[][] values = getValues(seriesColumns, data);
                ChartDataType catType = getCategoryDataType(categoryColumn, data);
                string[] categoryNames = getCategoryNames(categoryColumn, catType, data);

                ChartData chartData = new ChartData() {
                    SeriesNames = seriesLabels,
                    CategoryDataType = catType,
                    CategoryNames = categoryNames,
                    CategoryFormatCode = catType == ChartDataType.DateTime ? 14 : 0,
                    Values = values
                };

                String chartRid=null;
                // Template series are copied before UpdateChart so their formatting is captured
                // first; a null chartRid means no chart was found under this tag.
                List<XElement> chartSeriesInTemplate = getTemplateSeries(report.document, ccTag, ref chartRid);
                if(chartRid == null)
                    throw new Exception("Chart with tag \"" + ccTag + "\" does not exist in the template");
                ChartUpdater.UpdateChart(report.document, ccTag, chartData);

                // The series are read again after the update, this time live, to receive the
                // template formatting.
                List<XElement> chartSeriesInResult = getReportSeries(report.document, chartRid);
                transferSeriesSettings(chartSeriesInTemplate, chartSeriesInResult, chartRid);

                if (title != null) {
                    setChartTitle(report.document, title, chartRid);
                }
            } catch (Exception ex) {
                // Any failure is rethrown as a ContextException carrying the tag's contents.
                throw new ContextException(null, "Tag", tagContents, ex);
            }
        }
    }
}
