#region Using Directives

using SELVANO.VelveTo.WebServicesExtensions;

using System;

#endregion

namespace SELVANO.VelveTo.DynamicWordReports
{
public class VariableTag : TagBase
{
	/// <summary>
	/// Both "value" and "name" are required, and "name" must not be empty.
	/// </summary>
	public VariableTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
	{
		mandatoryParameters             = new string[] { "value" };
		mandatoryNonEmptyParameters     = new string[] { "name" };
		optionalParameters              = new string[] { };
		optionalParametersDefaultValues = new string[1];
	}

	public override void processTag()
	{
		try {
			// get tag parameters
			string name = this.getParameterAsString("name");
			object value = this.getParameterAsObject("value");

			// check that variable is not overwriting parameters
			if(report.parametersAndVariables.ContainsKey(name))
				throw new Exception("Report already contains a parameter or variable \"" + name + "\"");

			// save variable
			report.parametersAndVariables.Add(name, value);

			// remove tag, save as it does not produce any output
			this.removeTag();
		} catch(Exception e) {
			throw new ContextException(null, "Tag", this.tagContents, e);
		}
	}
}

} //~ namespace
