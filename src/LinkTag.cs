/*
 * Turns a report tag into a hyperlink: the address becomes an external hyperlink relationship on
 * the main document part, the tag's text is replaced with the link text, and the tag's run is
 * moved inside a new Hyperlink element carrying the relationship id, tooltip and target frame. An
 * empty or unparseable address removes the tag and logs a warning instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SELVANO.VelveTo.WebServicesExtensions;

namespace SELVANO.VelveTo.DynamicWordReports
{
	/// <summary>
	/// <para>A tag for adding web links. The parameters address to which the link points and text to display are mandatory.</para>
	/// 
	/// <para>The parameter address can contain also report expressions.</para>
	/// <para>If the address is empty, the link is not visible i.e. the tag is removed.</para>
	/// </summary>
	public class LinkTag : TagBase
	{

		/// <summary>Constructor.</summary>
		public LinkTag(WordReport report, DynamicWordReportsContext context)
			: base(report, context)
		{
			mandatoryParameters = new string[] { "address", "text" };
			mandatoryNonEmptyParameters = new string[] { };
			optionalParameters = new string[] { "screentip", "target", VISIBLE_PARAMETER, STYLE_PARAMETER };
			// Matched by index with optionalParameters: screentip defaults to empty and target to
			// "_BLANK".
			optionalParametersDefaultValues = new string[] { "", "_BLANK", "true", null };
		}

		/// <summary>See base.</summary>
		public override void processTag()
		{
			try {
				string address = getParameterAsString("address");
				string linkText = getParameterAsString("text");
				string screenTip = getParameterAsString("screentip");
				string target = getParameterAsString("target");

				// A link with no address is dropped rather than failing the report.
				if (address == "" || address == null)
				{
					removeTag();
					context.getLogger().writeLog("Attempted to use empty link address and thus the link it is not visible", LogLevel.WARN);
					return;
				}

				Uri uri = null;
				try
				{
					// Invalid XML characters are stripped before parsing; RelativeOrAbsolute also
					// accepts relative addresses.
					uri = new Uri(QPRWSECommonFunctions.removeInvalidXMLChars(address), UriKind.RelativeOrAbsolute);
				}
				catch (UriFormatException)
				{
					// An unparseable address is handled like an empty one, with the same warning.
					removeTag();
					context.getLogger().writeLog("Attempted to use empty link address and thus the link it is not visible", LogLevel.WARN);
					return;
				}
						
				// The true argument marks the relationship as external.
				HyperlinkRelationship hyperlinkRelationship = report.document.MainDocumentPart.AddHyperlinkRelationship(uri, true);

				((OpenXmlLeafTextElement)textElement).Text = QPRWSECommonFunctions.removeInvalidXMLChars(linkText);
				DocumentFormat.OpenXml.Wordprocessing.Hyperlink hyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink()
				{
					Id = hyperlinkRelationship.Id,
					Tooltip = QPRWSECommonFunctions.removeInvalidXMLChars(screenTip),
					TargetFrame = QPRWSECommonFunctions.removeInvalidXMLChars(target),
					History = DocumentFormat.OpenXml.OnOffValue.FromBoolean(true)
				};
				// The hyperlink is placed where the run was, then the run is detached and appended
				// into it; an element still attached to a parent cannot be appended elsewhere, so
				// the Remove must come first.
				textElement.Parent.InsertAfterSelf(hyperlink);
				textElement.Parent.Remove();
				hyperlink.Append(textElement.Parent);
				setStyle();
			}
			catch (Exception e)
			{
				throw new SELVANO.VelveTo.WebServicesExtensions.ContextException(null, "Tag", tagContents, e);
			}
		}
	}
}
