using System;
using SELVANO.VelveTo.WebServicesExtensions;

namespace SELVANO.VelveTo.DynamicWordReports
{
    public class ExpressionTag : TagBase
    {
        public ExpressionTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
        {
            mandatoryParameters = new string[] { "value"};
            mandatoryNonEmptyParameters = new string[] { };
            optionalParameters = new string[] {VISIBLE_PARAMETER,STYLE_PARAMETER };
            optionalParametersDefaultValues = new string[] {"true",null };
        }
        public override void processTag()
        {
            try
            {
                //Support for adding <br> breaks for new lines
                //Write first part of the value with the current  text element
                //For every other part create a new one after the previous
                string[] parts = QPRWSECommonFunctions.convertObjectToString(getParameterAsObject("value"), this.report.dateFormat).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (parts != null && parts.Length > 0)
                    textElement.Text = QPRWSECommonFunctions.removeInvalidXMLChars(parts[0]);
                else
                    textElement.Text = "";
                DocumentFormat.OpenXml.OpenXmlElement prevElement = this.textElement;
                //Create new text elements for every other part. Position them after the previous text element and the <newline/> (an open xml break) element.
                for (var i = 1; i< parts.Length; i++)
                {
                    DocumentFormat.OpenXml.Wordprocessing.Break newlineBreak = new DocumentFormat.OpenXml.Wordprocessing.Break();
                    // Invalid XML characters are removed from each following part, as from the first.
                    DocumentFormat.OpenXml.Wordprocessing.Text textEl = new DocumentFormat.OpenXml.Wordprocessing.Text(QPRWSECommonFunctions.removeInvalidXMLChars(parts[i]));
                    prevElement.InsertAfterSelf(newlineBreak);
                    newlineBreak.InsertAfterSelf(textEl);
                    // Each new break and text are placed after the last added text, so lines keep
                    // their order inside the same run, as in "a\r\nb" giving a, break, b.
                    prevElement = textEl;
                }
                // The style is applied after all parts are added, so it can cover the extra text
                // elements too.
                this.setStyle();
            }
            catch(Exception e)
            {
                throw new ContextException(null, "Tag", tagContents, e);
            }
        }
    }
}
