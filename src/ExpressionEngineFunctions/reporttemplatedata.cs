/*
 * Expression function with one name argument that returns that template's bytes as a DataFile. It
 * reads each name from the file store once and caches the bytes in the context's loadedTemplates
 * dictionary for later calls.
 */
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;
using System.Collections.Generic;
using System.IO;

namespace SELVANO.VelveTo.DynamicWordReports.ExpressionEngineFunctions
{

	public class reporttemplatedata : ExpressionFunctionBase
	{

		public reporttemplatedata(IFunctionArguments args, IContextManager context, IDictionary<string, object> contextArguments) : base(args, context, contextArguments, 1, 1)
		{
		}

		public override object evaluate()
		{
			string name = getMandatoryParameter<string>(0, true, true);
			// A null or empty name returns an empty DataFile and does not touch the cache.
			if(name == null || name == "")
			{
				return new DataFile(new byte[] { });
			}

			Dictionary<string, byte[]> loadedTemplates = ((DynamicWordReportsContext)context).loadedTemplates;

			if(loadedTemplates.ContainsKey(name))
			{
				return new DataFile(loadedTemplates[name]);
			}

			byte[] content = context.getFileStore().getFileAsByteArray(name);
			MemoryStream ms = new MemoryStream();
			ms.Write(content, 0, content.Length);
			// ToArray makes a new array, so the cache holds its own copy.
			byte[] data = ms.ToArray();
			loadedTemplates.Add(name, data);
			return new DataFile(data);
		}
	}
}
