/*
 * Expands a loop tag into one rendered copy of a template per item and splices the merged copies
 * into the report where the tag stood. Items come from a web-service query, or from an array
 * parameter whose entries become ids. For each item it fills the shared expressionArguments and
 * logParameters, applies an optional boolean filter, and renders the template as a separate
 * WordReport. Non-empty results become DocumentBuilder sources, optionally ordered by
 * SourcesComparer using a per-source sortvalue. A random id marks the tag's paragraph, which is
 * swapped for an insert marker, and a second DocumentBuilder pass inserts the merged result there
 * and replaces the report.
 */
#region Using Directives

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace SELVANO.VelveTo.DynamicWordReports
{
/**
 *  <loop query="Task"> / <loop list="{{task-list}}">
 *    expressions:
 *     id=Task.Id.Name
 *     {{loopindex+1}}. {{Task.name}} ({{Task.Status.label}})
 *  </loop>
 */
public class LoopTag : TagBase
{
	/// <summary>
	/// Defaults line up by position with optionalParameters, so attributes defaults to "id",
	/// criteria, sortby and options to "", and the visibility parameter to "true".
	/// </summary>
	public LoopTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
	{
		mandatoryParameters             = new string[] { };
		mandatoryNonEmptyParameters     = new string[] { "loopparameter" };
		optionalParameters              = new string[] { "templatedata", "template", "query", "criteria", "sortby", "attributes", "options", "filter", "sortvalue", "list", VISIBLE_PARAMETER };
		optionalParametersDefaultValues = new string[] { null, null, null, "", "", "id", "", null, null, null, "true" };
	}

	public override void processTag()
	{
		try {
			// get tag parameters
			ExpressionLanguage.DataFile templatedata = this.getParameterAsDataFile("templatedata");
			string template      = this.getParameterAsString("template");
			string loopparameter = this.getParameterAsString("loopparameter");
			string query         = this.getParameterAsString("query");
			string criteria      = this.getParameterAsString("criteria");
			string sortby        = this.getParameterAsString("sortby");
			string attributes    = this.getParameterAsString("attributes");
			string options       = this.getParameterAsString("options");
			string filter        = this.getParameterAsString("filter");
			string sortvalue     = this.getParameterAsString("sortvalue");
			object list          = this.getParameterAsObject("list");


			if(template != null)
				template = template.Trim();

			// NOTE: using ResultSet & ResultObject to be able to give "id" and load object dtata with multiple different parameter. Right now query can asks only either "id" or "idref"
			SELVANOWebServices.ResultSet resultSet;
			// Without a query, the "list" parameter supplies the item ids, and it must be an
			// ExpressionLanguage.DataArray.
			if(query == null) {
				if(list == null)
					throw new Exception("Either parameters \"query\" or \"list\" need to be defined");

				// Fill array of string from DataFile
				string[] valuelist = null;
				if(!(list is ExpressionLanguage.DataArray))
					throw new Exception("\"list\" parameter must contain array type of data");
				else {
				 	// Items are converted with the invariant culture, so a number such as 1.5
				 	// becomes the id "1.5" whatever the server locale.
				 	valuelist = new string[((ExpressionLanguage.DataArray)list).count()];
					for(int walker = 0; walker < valuelist.Length; walker++) {
						valuelist[walker] = Convert.ToString(((ExpressionLanguage.DataArray)list).getItem(walker), System.Globalization.CultureInfo.InvariantCulture);
					}
				}

				// An array holding a single empty string counts as no items at all.
				if(valuelist.Length == 1 && valuelist[0] == "")
					valuelist = new string[0]; 

				{
					// Each id is wrapped in a ResultObject with no child elements, so in this mode
					// only loopindex, the tag parameters and the loop variable change per item.
					resultSet = new SELVANOWebServices.ResultSet();
					resultSet.ChildElements = new SELVANOWebServices.GenericElement[valuelist.Length];
					for(int walker = 0; walker < valuelist.Length; walker++) {
						SELVANOWebServices.ResultObject resultObject = new SELVANOWebServices.ResultObject();
						resultObject.Id = valuelist[walker];
						resultSet.ChildElements[walker] = resultObject;
					}
				}
			} else {
				// An empty or missing query result removes the tag and returns early, so the loop
				// produces no output.
				resultSet = this.context.getWebServicesClient().queryObjects(query, criteria, sortby, attributes, options);
				if(resultSet == null || resultSet.TotalResultsReturned == 0 || resultSet.ChildElements == null || resultSet.ChildElements.Length == 0) {
					this.removeTag();
					return;
				}
			}

			// parse values from subtags
			List<OpenXmlPowerTools.Source> sources = new List<OpenXmlPowerTools.Source>();
			Dictionary<OpenXmlPowerTools.Source, object> sortableSources = new Dictionary<OpenXmlPowerTools.Source, object>(); // save data for all valid sources for sorting
			// These attribute names are reset to "" at the start of every item, so a value from
			// the previous object cannot leak into an object that lacks it.
			string[] queriedAttributes = this.context.getWebServicesClient().parseQueriedAttributes(attributes);
			// One dictionary is reused for all items and passed to each per-item WordReport as its
			// input parameters; it receives the same keys and values as expressionArguments.
			Dictionary<string, object> logParameters = new Dictionary<string, object>();
			// The counter advances only for items that render non-empty output, so filtered or
			// empty items leave no gaps. For example, if the second of three items is filtered
			// out, the third sees loopindex 1.
			int loopIndex = 0;
			foreach(SELVANOWebServices.ResultObject child in resultSet.ChildElements) {
				// NOTE: default expressionarguments by the query: id and name
				// NOTE: clear existing variables, if any of the new objects doesn't contain some old variables anymore
				foreach(string attribute in queriedAttributes) {
					this.expressionArguments[attribute] = "";
					logParameters[attribute]                = "";
				}
				
				// Writes happen in a fixed order: cleared attributes, then loopindex, then tag
				// parameters, then the loop variable, then returned values. A later write wins, so
				// a returned value with the same name as a tag parameter overrides it.
				this.expressionArguments["loopindex"] = loopIndex;
				logParameters["loopindex"]            = loopIndex;
				foreach(string key in this.parameters.Keys) {
					this.expressionArguments[key] = this.parameters[key];
					logParameters[key]            = this.parameters[key];
				}
				
				if(!string.IsNullOrEmpty(loopparameter)) {
					this.expressionArguments[loopparameter] = child.Id;
					logParameters[loopparameter]            = child.Id;
				}

				// Every child element is cast to ValueElement, and the cast throws for any other
				// element type.
				if(child.ChildElements != null) {
					foreach(SELVANOWebServices.GenericElement grandChild in child.ChildElements) {
						// NOTE: grand-child can only be a value element
						SELVANOWebServices.ValueElement grandChildValue = (SELVANOWebServices.ValueElement)grandChild;

						this.expressionArguments[grandChildValue.Name] = grandChildValue.Value;
						logParameters[grandChildValue.Name]            = grandChildValue.Value;
					}
				}

				if(filter != null) {
					// The filter is evaluated against the item's current arguments. A non-boolean
					// result throws, and false skips the item without advancing loopIndex.
					object filtered = context.getExpressionEngine().evaluateExpression<object>(filter, this.expressionArguments);

					if(!(filtered is bool))
						throw new Exception("Filtering expression \"" + filter + "\" was not evaluated to boolean (either true or false)");

					if(((bool)filtered) == false)
						continue;
				}

				// process tags in template and save it to a source
				WordReport sourceReport = new WordReport(this.getTemplateAbsolutePath(template), null, templatedata, logParameters, this.context);

				// The sort key is evaluated with the same arguments that rendered this source and
				// is stored under the source object itself, which SourcesComparer later looks up.
				if(!sourceReport.isReportEmpty) {
					var source = new OpenXmlPowerTools.Source(new WmlDocument(null, sourceReport.getContentAsByteArray()), true);
					sources.Add(source);
					if(sortvalue != null)
						sortableSources.Add(source, context.getExpressionEngine().evaluateExpression<object>(sortvalue, this.expressionArguments));

					loopIndex++;
				}
				// The per-item report is disposed only after its bytes have been copied into the
				// source.
				sourceReport.Dispose();
			}

			// NOTE: Tags in "sources" are processed when they are added to DocumentBuilder (https://github.com/OfficeDev/Open-Xml-PowerTools/blob/master/OpenXmlPowerTools/DocumentBuilder.cs#L221)
			
			// Sort sources
			if(sortvalue != null)
				sources.Sort(new SourcesComparer(sortableSources));

			// Concatenates all kept item documents in list order into a single document.
			WmlDocument results = DocumentBuilder.BuildDocument(sources);
			string uniqueInsertPointId = QPRWSECommonFunctions.getRandomHexBinaryString();

			// NOTE: Add special tag in the document paragraph which is removed in post-processing.
			var paragraph = (Paragraph)textElement.Parent.Parent;
			// Setting the paragraph mark revision writes w:rsidRPr on the paragraph containing the
			// tag. The report is then saved and disposed so that the bytes read next include this
			// marker.
			paragraph.RsidParagraphMarkRevision = uniqueInsertPointId;
			report.document.MainDocumentPart.Document.Save();
			report.document.Dispose();
			
			// The report content is read after the save, and the report is disposed once its bytes
			// are held in toAddDoc.
			WmlDocument toAddDoc = new WmlDocument(null, report.getContentAsByteArray());
			report.Dispose();
			using(MemoryStream stream = new MemoryStream()) {
				stream.Write(toAddDoc.DocumentByteArray, 0, toAddDoc.DocumentByteArray.Length);
				using(WordprocessingDocument toAddDocument = WordprocessingDocument.Open(stream, true)) {
					// Finds the marked paragraph by its w:rsidRPr value and replaces it with a
					// PowerTools Insert element carrying the same id, which DocumentBuilder
					// targets below.
					toAddDocument.MainDocumentPart.GetXDocument().Root.Descendants(W.p).Where(p => (string)p.Attributes(W.rsidRPr).FirstOrDefault() == uniqueInsertPointId).FirstOrDefault().ReplaceWith(new XElement(PtOpenXml.Insert, new XAttribute("Id", uniqueInsertPointId)));
					toAddDocument.MainDocumentPart.PutXDocument();
				}
				// Bytes are taken from the stream only after the inner document is disposed, so
				// the edited package is included.
				toAddDoc.DocumentByteArray = stream.ToArray();
			}

			// NOTE: Another DocumentBuilder functionality to do the actual insert
			sources = new List<OpenXmlPowerTools.Source>() {
				new OpenXmlPowerTools.Source(toAddDoc, true),
				new OpenXmlPowerTools.Source(new WmlDocument(null, results.DocumentByteArray), uniqueInsertPointId),
			};

			// The report is the base source, and the merged loop output is inserted at the marker
			// whose Id matches uniqueInsertPointId. The built document then replaces the report.
			WmlDocument newDoc = DocumentBuilder.BuildDocument(sources);
			report.replaceReport(newDoc);
		} catch(Exception e) {
			// Any failure is rethrown with the tag's contents attached for context.
			throw new ContextException(null, "Tag", this.tagContents, e);
		}
	}
}


/// <summary>
/// Orders sources by the values stored for them in sortingData; every source being sorted must have
/// an entry there. Null sorts first: the values null, 3 and 1 give the order null, 1, 3.
/// </summary>
public class SourcesComparer : System.Collections.Generic.IComparer<OpenXmlPowerTools.Source>
{
	private Dictionary<OpenXmlPowerTools.Source, object> sortingData;

	public SourcesComparer(Dictionary<OpenXmlPowerTools.Source, object> sortingData)
	{
		this.sortingData = sortingData;
	}

	public int Compare(OpenXmlPowerTools.Source a, OpenXmlPowerTools.Source b)
	{
		object compareValueA = sortingData[a];
		object compareValueB = sortingData[b];

		if(compareValueA == null && compareValueB == null)
			return 0;
		else if(compareValueA == null)
			return -1;
		else if(compareValueB == null)
			return 1;

		// Two non-null keys of different runtime types, such as a string and an int, throw.
		if(compareValueA.GetType() != compareValueB.GetType())
			throw new Exception("Found sort expressions which evaluated to different types \"" + compareValueA.GetType() + "\" and \"" + compareValueB.GetType() + "\"");

		// Strings use String.CompareTo, which compares using the current culture.
		if(compareValueA is string)
			return ((string)compareValueA).CompareTo(((string)compareValueB));
		else if(compareValueA is int || compareValueA is short  || compareValueA is int || compareValueA is long)
			return Convert.ToInt64(compareValueA, CultureInfo.InvariantCulture).CompareTo(Convert.ToInt64(compareValueB, CultureInfo.InvariantCulture));
		else if(compareValueA is decimal)
			return Convert.ToDecimal(compareValueA, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(compareValueB, CultureInfo.InvariantCulture));
		else if(compareValueA is double)
			return Convert.ToDouble(compareValueA, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(compareValueB, CultureInfo.InvariantCulture));
		else if(compareValueA is DateTime)
			return ((DateTime)compareValueA).CompareTo((DateTime)compareValueB);
		else 
			throw new Exception("Sort expression evaluated to type \"" + compareValueA.GetType() + "\" which cannot be sorted");
	}
}


} //~ namespace
