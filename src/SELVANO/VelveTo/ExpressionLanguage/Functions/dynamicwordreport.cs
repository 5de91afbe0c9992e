/*
 * Builds a Word report from a template path and two parallel arrays of parameter keys and values,
 * and returns the report's content as bytes. Keys and values are paired by index into one
 * dictionary, a new report context is made from the caller's application settings, and the report
 * is disposed once its bytes are read.
 */
using System;
using System.Collections.Generic;
using SELVANO.VelveTo.DynamicWordReports;
using SELVANO.VelveTo.WebServicesExtensions;
using SELVANO.VelveTo.ExpressionLanguage;

namespace SELVANO.VelveTo.ExpressionLanguage.Functions
{
	public class dynamicwordreport : ExpressionFunctionBase
	{
		public dynamicwordreport(IFunctionArguments args, IContextManager context, IDictionary<string, object> contextArguments) : 
			base(args, context, contextArguments, 3, 3)
		{
		}

		public override object evaluate()
		{
            string filePath = getMandatoryParameter<string>(0);
            string[] keys = getMandatoryArrayParameter<string>(1);
            object[] values = getMandatoryArrayParameter<object>(2, false, true);

            // A null keys or values array counts as empty, so a call without parameters passes the
            // length check.
            if (keys == null)
                keys = new string[0];
            if (values == null)
                values = new string[0];
                    
            if(keys.Length != values.Length)
                throw new Exception("Keys count doesn't match values count in function DynamicWordReport");

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // If a key repeats, the later value wins: keys ["a","a"] with values [1,2] give a=2.
            for(int i = 0; i < keys.Length; i++)
                parameters[keys[i]] = values[i];

            var reportContext = new DynamicWordReportsContext(context.getApplicationSettings());

            using (var report = new WordReport(filePath, null, null, parameters, reportContext))
            {
                return report.getContentAsByteArray(); 
            }
		}
	}
}
