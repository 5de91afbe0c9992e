#region Using Directives

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace SELVANO.VelveTo.DynamicWordReports
{
public class SubreportTag : TagBase
{
	public SubreportTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
	{
		mandatoryParameters             = new string[] { };
		mandatoryNonEmptyParameters     = new string[] { };
		optionalParameters              = new string[] { "passallparameters", "templatedata", "template", VISIBLE_PARAMETER };
		optionalParametersDefaultValues = new string[] { "false",              null,           null,        "true" };
	}

	public override void processTag()
	{
		try {
			// get tag parameters
			DataFile templatedata    = this.getParameterAsDataFile("templatedata");
			string template          = this.getParameterAsString("template");

			if(template != null)
				template = template.Trim();

			bool passallparameters   = this.getParameterAsBoolean("passallparameters");

			// Either a template path or non-empty templatedata is required; without both, the tag
			// throws.
			if(string.IsNullOrEmpty(template)) {
				if(templatedata == null || templatedata.size() == 0)
					throw new Exception("Subreport was defined where template is not defined properly (both \"template\" and \"templatedate\" parameters are empty)");
			}




			/// Source https://github.com/OfficeDev/Open-Xml-PowerTools/blob/master/OpenXmlPowerTools/DocumentBuilder.cs#L186
			/// 1. Current document
			/// 	1.1 Add insert point tag
			/// 	1.2 Save document
			/// 	1.3 Dispose structures in order to save data (and tag) to the memory
			/// 	1.4 Read saved data from memory as WmlDocument
			///
			/// 2. Sub report
			/// 	2.1 Set subreport parameters (either all or none)
			/// 	2.2 Process subreport with wordprocessor engine
			/// 	2.3 Get report as Source
			///	
			/// 3. Build document from both created documents
			/// 	3.1 Use insert point tag
			/// 	3.2 Dispose structures in order to save data to the memory
			

			string uniqueInsertPointId = QPRWSECommonFunctions.getRandomHexBinaryString();

			// NOTE: Add special tag in the document paragraph which is removed in post-processing.
			var paragraph = (Paragraph)textElement.Parent.Parent;
			// The same insert-point technique as in LoopTag is used: mark the paragraph, save,
			// dispose, reopen and swap the paragraph for an insert element.
			paragraph.RsidParagraphMarkRevision = uniqueInsertPointId;
			report.document.MainDocumentPart.Document.Save();
			report.document.Dispose();
			
			WmlDocument toAddDoc = new WmlDocument(null, report.getContentAsByteArray());
			using(MemoryStream stream = new MemoryStream()) {
				stream.Write(toAddDoc.DocumentByteArray, 0, toAddDoc.DocumentByteArray.Length);
				using(WordprocessingDocument toAddDocument = WordprocessingDocument.Open(stream, true)) {
					toAddDocument.MainDocumentPart.GetXDocument().Root.Descendants(W.p).Where(p => (string)p.Attributes(W.rsidRPr).FirstOrDefault() == uniqueInsertPointId).FirstOrDefault().ReplaceWith(new XElement(PtOpenXml.Insert, new XAttribute("Id", uniqueInsertPointId)));
					toAddDocument.MainDocumentPart.PutXDocument();
				}
				toAddDoc.DocumentByteArray = stream.ToArray();
			}

			// NOTE: parameters are only passed to subreport
			Dictionary<string, object> parametersToAdd = new Dictionary<string, object>();
			// Only parameters that are not declared tag parameters are passed on, so template,
			// templatedata and similar never reach the subreport.
			foreach(string parameter in this.parameters.Keys) {
				if(Array.IndexOf(this.mandatoryParameters, parameter) == -1 &&
					Array.IndexOf(this.mandatoryNonEmptyParameters, parameter) == -1 &&
					Array.IndexOf(this.optionalParameters, parameter) == -1 )
						parametersToAdd.Add(parameter, this.parameters[parameter]);
			}
			// With passallparameters, the report's parameters and variables are added too, but
			// explicit tag parameters take precedence when names clash.
			if(passallparameters) {
				foreach(string variable in report.parametersAndVariables.Keys) {
					if(!parametersToAdd.ContainsKey(variable))
						parametersToAdd.Add(variable, report.parametersAndVariables[variable]);
				}
			}

			WordReport subReport       = new WordReport(this.getTemplateAbsolutePath(template), null, templatedata, parametersToAdd, this.context);
			List<OpenXmlPowerTools.Source> sources = new List<OpenXmlPowerTools.Source>() {
				new OpenXmlPowerTools.Source(toAddDoc, true),
				new OpenXmlPowerTools.Source(new WmlDocument(null, subReport.getContentAsByteArray()), uniqueInsertPointId),
			};

			// The subreport is inserted where the marked paragraph was, replacing it.
			WmlDocument newDoc = DocumentBuilder.BuildDocument(sources);

			report.replaceReport(newDoc);

			subReport.Dispose();
		} catch(Exception e) {
			throw new ContextException(null, "Tag", this.tagContents, e);
		}
	}
}


} //~ namespace
