/*
 * Rewrites the data of one chart in a Word document. It finds the content control whose tag equals
 * ccTag and follows the chart relationship id inside it to the chart part. There it removes all
 * series from the first plot-area child whose name ends in Chart and builds new series from
 * ChartData, with literal categories and values rather than sheet references. GetXDocument edits a
 * copy of the part's XML kept with the part, so the final PutXDocument call is what saves the
 * change.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using OpenXmlPowerTools;

namespace SELVANO.VelveTo.DynamicWordReports.ChartTool
{
    /*
    *
    * Chart Tool V2: create column, line or pie type chart
    * 
    */ 

    public static class ChartUpdater
    {
        /// <summary>
        /// Chart type children that come before the series in the chart schema.
        /// </summary>
        private static string[] ELEMENTS_BEFORE_SERIES = new string[] { "barDir", "grouping", "varyColors", "scatterStyle", "radarStyle", "wireframe", "ofPieType" };

        /// <summary>
        /// Replaces the series of the chart in the content control tagged ccTag with the series of chartData.
        /// </summary>
        public static void UpdateChart(WordprocessingDocument doc, string ccTag, ChartData chartData)
        {
            // The tag's value must match exactly, and the first matching control in document order
            // wins. Descendants also finds controls nested inside other controls.
            XElement sdt = doc.MainDocumentPart.GetXDocument().Descendants(W.sdt)
                .FirstOrDefault(sdtx => (string)sdtx.Elements(W.sdtPr).Elements(W.tag).Attributes(W.val).FirstOrDefault() == ccTag);
            // A missing control and a control without a chart both leave chartRid null, so both
            // end in the exception below. With several charts in the control, only the first is
            // used.
            string chartRid = sdt == null ? null : (string)sdt.Descendants(C.chart).Attributes(R.id).FirstOrDefault();
            if (chartRid == null)
                throw new Exception("Chart with tag \"" + ccTag + "\" does not exist in the template");
            ChartPart chartPart = (ChartPart)doc.MainDocumentPart.GetPartById(chartRid);

            // First throws when no plot-area child ends in Chart. In a combined chart, only the
            // first chart type is rewritten.
            XElement chartType = chartPart.GetXDocument().Descendants(C.plotArea).Elements().First(e => e.Name.LocalName.EndsWith("Chart"));
            chartType.Elements(C.ser).Remove();
            // The schema puts series after these elements. When none of them is present, the
            // series become the first children.
            XElement previous = chartType.Elements().LastOrDefault(e => ELEMENTS_BEFORE_SERIES.Contains(e.Name.LocalName));

            // The series count follows SeriesNames, so Values needs at least that many rows or
            // indexing throws.
            XElement[] allSeries = new XElement[chartData.SeriesNames.Length];
            for (int s = 0; s < allSeries.Length; s++)
            {
                XElement categories;
                // Date categories are written as numbers with a format code: code 14 gives
                // m/d/yyyy, and any other code gives General.
                if (chartData.CategoryDataType == ChartDataType.DateTime)
                    categories = new XElement(C.numLit, new XElement(C.formatCode, chartData.CategoryFormatCode == 14 ? "m/d/yyyy" : "General"), points(chartData.CategoryNames));
                else
                    categories = new XElement(C.strLit, points(chartData.CategoryNames));
                // NaN marks a missing value. It becomes null, and points() then leaves that point
                // out: values {1.5, NaN, 3} give ptCount 3 with points idx 0 and 2 only. The
                // invariant culture keeps the decimal separator a dot.
                string[] values = chartData.Values[s].Select(v => double.IsNaN(v) ? null : v.ToString(CultureInfo.InvariantCulture)).ToArray();

                // Series s gets idx and order s. Its fill cycles through accent1 to accent6, so
                // series 6 gets accent1 again.
                allSeries[s] = new XElement(C.ser,
                    new XElement(C.idx, new XAttribute("val", s)),
                    new XElement(C.order, new XAttribute("val", s)),
                    new XElement(C.tx, new XElement(C.v, chartData.SeriesNames[s])),
                    new XElement(C.spPr, new XElement(A.solidFill, new XElement(A.schemeClr, new XAttribute("val", "accent" + (s % 6 + 1))))),
                    new XElement(C.cat, categories),
                    new XElement(C.val, new XElement(C.numLit, new XElement(C.formatCode, "General"), points(values))));
            }
            if (previous == null)
                chartType.AddFirst(allSeries);
            else
                previous.AddAfterSelf(allSeries);
            chartPart.PutXDocument();
        }

        /// <summary>
        /// The point count and a point for each value; a null value leaves its point out.
        /// </summary>
        private static object[] points(string[] values)
        {
            // The XElement constructor ignores the nulls that Select yields for missing values, so
            // only ptCount and the present points remain.
            return new object[] { new XElement(C.ptCount, new XAttribute("val", values.Length)) }
                .Concat(values.Select((v, i) => v == null ? null : new XElement(C.pt, new XAttribute("idx", i), new XElement(C.v, v)))).ToArray();
        }
    }
}
