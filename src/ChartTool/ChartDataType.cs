/*
 * Lists the three kinds of value a chart's data can hold.
 */
namespace SELVANO.VelveTo.DynamicWordReports.ChartTool
{
	public enum ChartDataType
	{

		Number,
		String,
		DateTime

	}
}
