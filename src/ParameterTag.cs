/*
 * Declares a report parameter. It takes the input value named by inputname, or the default when
 * that input is missing, converts it to datatype and optionally validates it with an expression.
 * It then stores the value under outputname in the report's parametersAndVariables and removes the
 * tag, which renders nothing.
 */
#region Using Directives

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace SELVANO.VelveTo.DynamicWordReports
{
/**
 *  example: <parameter inputname="EnglishVersion" defaultvalue="false" outputname="IsEnglishVersion" datatype="datetime"/>
 */
public class ParameterTag : TagBase
{
	public ParameterTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
	{
		mandatoryParameters             = new string[] {  };
		mandatoryNonEmptyParameters     = new string[] { "inputname" };
		// outputname falls back to inputname. validationmessage defaults to "" so it can be
		// appended to the error text unchanged.
		optionalParameters              = new string[] { "outputname", "defaultvalue", "datatype", "validation", "validationmessage" };
		optionalParametersDefaultValues = new string[] { null,         null,           null,       null,         ""                  };
	}

	public override void processTag()
	{
		try {
			// get tag parameters
			string inputname        = this.getParameterAsString("inputname");
			string outputname       = this.getParameterAsString("outputname");
			object defaultvalue     = this.getParameterAsObject("defaultvalue");
			string datatype         = this.getParameterAsString("datatype");
			string validation       = this.getParameterAsString("validation");
			string validationmessage = this.getParameterAsString("validationmessage");

			// default values
			if(string.IsNullOrEmpty(outputname))
				outputname = inputname;

			// remove whitespaces from parameters
			inputname  = inputname.Trim();
			// Names are trimmed before the space check, so only inner spaces are rejected: "
			// EnglishVersion " passes, while "English Version" throws.
			outputname = outputname.Trim();

			// check that parameters are valid parameter names
			if(inputname.Contains(" "))
				throw new Exception("Parameter \"" + inputname + "\" must not contains spaces");
			if(outputname.Contains(" "))
				throw new Exception("Parameter \"" + outputname + "\" must not contains spaces");

			// check that parameter is defined
			if(!this.report.inputParameters.ContainsKey(inputname) && defaultvalue == null)
				throw new Exception("Parameter \"" + inputname + "\" is not provided to the report");

			// check that parameter names are not colliding with existing parameter/variable names
			if(this.report.parametersAndVariables.ContainsKey(outputname))
				throw new Exception("Found two parameters with a same name \"" + outputname + "\"");

			// save and convert parameter
			object outputvalue = null;
			// A supplied input always wins, and defaultvalue is used only when the report received
			// no input of that name.
			if(this.report.inputParameters.ContainsKey(inputname))
				outputvalue = this.report.inputParameters[inputname];
			else
				outputvalue = defaultvalue;
			// Conversion applies to whichever value was chosen, so the default is converted the
			// same way as a supplied input.
			outputvalue = QPRWSECommonFunctions.convertToType(outputvalue, datatype);

			// process validation expressions
			if(validation != null) {
				// The converted value is exposed as "value", and report variables are added only
				// when their name differs, so a report variable called value is shadowed here.
				Dictionary<string, object> validationVariables = new Dictionary<string, object>();
				validationVariables.Add("value", outputvalue);
				foreach(string key in report.parametersAndVariables.Keys) {
					if(!validationVariables.Keys.Contains(key))
						validationVariables.Add(key, this.report.parametersAndVariables[key]);
				}

				// A false result throws with validationmessage appended to the error.
				if(!this.context.getExpressionEngine().evaluateExpression<bool>(validation, validationVariables)) 
					throw new Exception("Parameter \"" + outputname + "\" provided value is not valid. " + validationmessage);
			}

			// Add cannot collide here because the duplicate-name check above already threw for an
			// existing outputname.
			report.parametersAndVariables.Add(outputname, outputvalue);

			// remove tag, save as it does not produce any output
			this.removeTag();
		} catch(Exception e) {
			throw new ContextException(null, "Tag", this.tagContents, e);
		}

	}
}


} //~ namespace
