/*
 * Expression function with no arguments that returns the current report's name, cut after its
 * first slash or backslash; it works only in a Dynamic Word Reports context.
 */
using System;
using System.Collections.Generic;

namespace SELVANO.VelveTo.DynamicWordReports.ExpressionEngineFunctions
{

	public class reportname : SELVANO.VelveTo.ExpressionLanguage.ExpressionFunctionBase
	{

		public reportname(SELVANO.VelveTo.ExpressionLanguage.IFunctionArguments args, SELVANO.VelveTo.WebServicesExtensions.IContextManager context, IDictionary<string, object> contextArguments) : base(args, context, contextArguments, 0, 0)
		{
		}

		public override object evaluate()
		{
			if (!(context is DynamicWordReportsContext))
			{
				throw new Exception("Context is not in Dynamic Word Reports");
			}

			DynamicWordReportsContext wrcontext = (DynamicWordReportsContext)context;

			string reportName = wrcontext.currentWordFile.reportName;

			// Backslashes become slashes only to find the split point, and the lengths stay the
			// same, so "dir\sub/report" gives index 3 and returns "sub/report".
			int slashIndex = reportName.Replace("\\", "/").IndexOf("/");
			if (slashIndex == -1)
			{
				return reportName;
			}
			else
			{
				return reportName.Substring(slashIndex + 1);
			}
		}
	}
}
