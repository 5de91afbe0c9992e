// Stand-in for two functions of the host's expression language: Array and From.
using SELVANO.VelveTo.WebServicesExtensions;
using SELVANO.VelveTo.WebServicesExtensions.SELVANOWebServices;
using System.Collections.Generic;
using System.Linq;

namespace SELVANO.VelveTo.ExpressionLanguage.Functions
{
    /// <summary>
    /// Array(a, b, ...) gives the arguments as a DataArray.
    /// </summary>
    public class array : ExpressionFunctionBase
    {
        public array(IFunctionArguments args, IContextManager context, IDictionary<string, object> contextArguments) : base(args, context, contextArguments, 0, -1)
        {
        }

        public override object evaluate()
        {
            return new DataArray(Enumerable.Range(0, args.count()).Select(i => args.evaluate(i)).ToArray());
        }
    }

    /// <summary>
    /// From(query, criteria, sortby, attributes[, options]) gives a DataSet with a row for each
    /// object that the web services return and a column for each queried attribute.
    /// </summary>
    public class from : ExpressionFunctionBase
    {
        public from(IFunctionArguments args, IContextManager context, IDictionary<string, object> contextArguments) : base(args, context, contextArguments, 4, 5)
        {
        }

        public override object evaluate()
        {
            string attributes = getMandatoryParameter<string>(3);
            string options = args.count() > 4 ? getMandatoryParameter<string>(4, false, true) : "";
            ResultSet result = context.getWebServicesClient().queryObjects(getMandatoryParameter<string>(0), getMandatoryParameter<string>(1, false, true), getMandatoryParameter<string>(2, false, true), attributes, options);
            DataSet dataSet = new DataSet(context.getWebServicesClient().parseQueriedAttributes(attributes));
            foreach (ResultObject resultObject in result.ChildElements)
                dataSet.addRow(resultObject.ChildElements.Select(v => (object)v.Value).ToArray());
            return dataSet;
        }
    }
}
