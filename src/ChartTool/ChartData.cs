using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Vml;

using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.WebServicesExtensions;

namespace SELVANO.VelveTo.DynamicWordReports.ChartTool
{
    /*
    *
    * Chart Tool V2: create column, line or pie type chart
    * 
    */ 

    // Chart data class
    public class ChartData
    {
        /// <summary>
        /// Each series takes a row of Values, and each category a position in that row.
        /// </summary>
        public string[] SeriesNames; // The number of series = SeriesNames.Length
        public ChartDataType CategoryDataType;
        public int CategoryFormatCode;
        public string[] CategoryNames;
        public double[][] Values;
        public ChartData() { }
    }
}
