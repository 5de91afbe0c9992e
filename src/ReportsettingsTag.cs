/*
 * Copies report-wide settings from the tag onto the report: a file name with invalid file-name
 * characters removed, whether fields update on open, the date format and the content disposition
 * type. It then removes the tag, which renders nothing.
 */
#region Using Directives

using SELVANO.VelveTo.WebServicesExtensions;
using System;

#endregion

namespace SELVANO.VelveTo.DynamicWordReports

{
public class ReportsettingsTag : TagBase
{
	public ReportsettingsTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
	{
		mandatoryParameters             = new string[] { };
		mandatoryNonEmptyParameters     = new string[] { };
		optionalParameters              = new string[] { "name", "updatefields", "dateformat", "contentdispositiontype" };
		// Defaults: fields are not updated, dates use yyyy-MM-dd and disposition is attachment. A
		// null name leaves reportName unchanged.
		optionalParametersDefaultValues = new string[] {  null,   "false",        "yyyy-MM-dd", "attachment" };
	}

	public override void processTag()
	{
		try {
			// get tag parameters
			string name      = this.getParameterAsString("name");
			bool updatefields =this.getParameterAsBoolean("updatefields");
			string dateformat = this.getParameterAsString("dateformat");
			string contentdispositiontype = this.getParameterAsString("contentdispositiontype");

			// set parameters
			if(name != null)
				report.reportName = QPRWSECommonFunctions.removeInvalidFileNameChars(name);
			// Unlike the name, these three settings are assigned every time, taking the tag's
			// value or its default.
			report.updateFieldsOnOpen = updatefields;
			report.dateFormat = dateformat;
			report.contentDispositionType = contentdispositiontype;

			// remove tag, save as it does not produce any output
			this.removeTag();
		} catch(Exception e) {
			throw new ContextException(null, "Tag", this.tagContents, e);
		}
	}
}

} //~ namespace
