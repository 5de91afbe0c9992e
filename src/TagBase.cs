using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.ExpressionLanguage;
using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using H = DocumentFormat.OpenXml.Drawing;

namespace SELVANO.VelveTo.DynamicWordReports
{
    /// <summary>
    /// This class represents a SELVANO Dynamic Word Report Tag. Each class that inherits this should represent one tag.
    /// </summary>
    public abstract class TagBase
    {
        public const char TAG_START_TOKEN = '<';
        public const char TAG_END_TOKEN = '>';
        public const char QUOTATION_MARK = '"';
        public static char[] QUOTATION_MARKS = new char[] { '"', '“', '”' };
        public const char STRING_SEPARATOR_TOKEN = ' ';
        public const char PARAMETER_SEPARATOR_TOKEN = '=';

        /// <summary>
        /// Tag types evaluated before direct tags. The abbreviated names are listed here as well,
        /// so both forms are recognised.
        /// </summary>
        public static string[] TAG_TYPES_BEFORE_DIRECT_TAGS = new string[] { "parameter", "par", "variable", "var", "reportsettings", "attribute", "att", "expression", "exp" };
        public static string[] TAG_TYPES_AFTER_DIRECT_TAGS = new string[] { "link", "image", "chart", "embeddedfile", "dataset", "loop", "subreport" };

        /// <summary>
        /// Keys are lowercase, and instantiate lowercases the tag type before looking it up.
        /// </summary>
        private static Dictionary<string, string> ABBREVIATED_TAG_TYPES = new Dictionary<string, string>()
        {
            {"par", "parameter"},
            {"var", "variable"},
            {"exp", "expression"},
            {"att", "attribute"},
        };

        public const string VISIBLE_PARAMETER = "visible";
        public const string STYLE_PARAMETER = "style";

        protected DynamicWordReportsContext context; // SELVANO expression context and other information
        protected WordReport report;

        /// <summary>
        /// Removal and styling expect the Text element to sit inside a Run inside a Paragraph, or
        /// inside a Hyperlink within a Paragraph.
        /// </summary>
        public Text textElement; // This variable can be used within classes inherting this to get the element, that represents the whole tag (in SDT Alias, ID. in plain tag in the first Text element)
        public string tagContents; // Store this to have the full original text if i sometime need it.
        
        protected string[] mandatoryParameters;
        protected string[] mandatoryNonEmptyParameters;
        protected string[] optionalParameters;
        protected string[] optionalParametersDefaultValues;
        protected string[] postProcessingParameters;
        public Dictionary<string, object> parameters = new Dictionary<string, object>();

        protected Dictionary<string, object> expressionArguments;


        /// <summary>
        /// This method interprets and processes the tag. Should be overridden in classes inheriting this. If you need the element in which the tag was, this.textElement.Parent can be used. If the tag contains expression parameter value, the result should be placed to parameters-dictionary as this abstract method doesn't do anything with the parameters except merges them with parameters and variables given by the executing and the parent tags.
        /// </summary>
        public abstract void processTag();


        /// <summary>
        /// This method does things needed for the visibility of the tag. It can be overridden in the classes that inherit this. It is called before the tag is removed if the visibility parameter evaluates to false.
        /// </summary>
        public virtual void processVisibility()
        {
            // This method is intentionally empty because it is just virtual to be overridden in the classes inheriting this when needed
        }


        public TagBase(WordReport report, DynamicWordReportsContext context)
        {
            this.report = report;
            this.context = context;
        }


        /// <summary>
        /// This method interprets all the parameters in expressions to their execution based values.
        /// </summary>
        public bool preEvaluateParameters()
        {
            // Start from the parameters and variables given by the executing tags
            expressionArguments = QPRWSECommonFunctions.mergeDictionaries<string, object>(report.parametersAndVariables, null);

            // Evaluate expression given in parameter values and make variable replacements in string based parameters
            for (int i = 0; i < parameters.Keys.Count; i++)
            {
                // Make the expression evaluation order to the order of declaration
                var key = parameters.Keys.ElementAt(i);
                // Variable replacement runs before the type check, so a string parameter is stored
                // with its placeholders already substituted.
                if (parameters[key] is string)
                    parameters[key] = ((string)parameters[key]).makeVariableReplacements(expressionArguments, report.dateFormat);

                if (!(parameters[key] is IExpression))
                    expressionArguments[key] = parameters[key];
                else if(parameters[key] is IExpression)
                {
                    // Post-processing parameters stay unevaluated here and are not added to the
                    // arguments, so later parameters cannot see them.
                    if (postProcessingParameters == null || !postProcessingParameters.Contains(key))
                    {
                        try
                        {
                            parameters[key] = context.getExpressionEngine().evaluateExpression((IExpression)parameters[key], expressionArguments);
                        }
                        catch (Exception e)
                        {
                            throw new ContextException("Error in processing tag parameter \"" + key + "\"", "Tag", tagContents, e);
                        }

                        expressionArguments[key] = parameters[key];
                    }
                }

                // Visibility is checked at the position of the visible parameter in declaration
                // order. Parameters after it are not evaluated when the tag turns out hidden.
                if (key == VISIBLE_PARAMETER)
                {                   
                    try
                    {
                        if (!setVisibility())
                            return false;
                    }
                    catch (Exception e)
                    {
                        throw new ContextException("Error in processing visibility parameter", "Tag", tagContents, e);
                    }
                }
            }

            return true;
        }



        /// <summary>
        /// This method handles the visibility of the tag by either removing it from the document or by calling processVisibility() method that can be overridden in classes inheriting this.
        /// </summary>
        public bool setVisibility()
        {            
            var visible = getParameterAsBoolean(VISIBLE_PARAMETER);

            // Runs only for a hidden tag, before its removal, so subclasses still see the
            // original element.
            if (!visible)
            {
                processVisibility();
                removeTag();
            }

            return visible;
        }

        public void setStyle()
        {
            var style = getParameterAsString(STYLE_PARAMETER);

            if (style != null && style != "")
            {
                try
                {
                    Style dwrStyle = getStyleElementFromStyleName(style);

                    if (dwrStyle.Type == StyleValues.Paragraph)
                    {
                        Paragraph currentParagraph = null;
                        // A tag inside a Hyperlink has one extra level between its Run and the
                        // Paragraph.
                        if (textElement.Parent.Parent is Hyperlink)
                            currentParagraph = (Paragraph)textElement.Parent.Parent.Parent;
                        else
                            currentParagraph = (Paragraph)textElement.Parent.Parent;


                        // If there isn't a paragraph properties element as the first element, create one.
                        if (currentParagraph.Elements<ParagraphProperties>().Count() == 0)
                            currentParagraph.PrependChild<ParagraphProperties>(new ParagraphProperties());

                        // Replaces any paragraph style that was already set.
                        ParagraphProperties pPr = currentParagraph.Elements<ParagraphProperties>().First();
                        pPr.ParagraphStyleId = new ParagraphStyleId() { Val = dwrStyle.StyleId };
                    }
                    else // Character, table && numbering are run based
                    {
                        // Any style type other than paragraph is applied as a run style on the
                        // tag's own Run.
                        Run currentRun = (Run)textElement.Parent;
                        if (currentRun.Elements<RunProperties>().Count() == 0)
                            currentRun.PrependChild<RunProperties>(new RunProperties());

                        RunProperties rPr = currentRun.RunProperties;
                        if (rPr.RunStyle == null)
                            rPr.RunStyle = new RunStyle();

                        rPr.RunStyle.Val = dwrStyle.StyleId;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Error in setting style \"" + style + "\"", e);
                }
            }
        }


        /// <summary>
        /// This function removes the tag element from the document. It may also remove the containing element (Run in direct tags and SDT in other cases), the containing Paragraph, and Hyperlink if needed.
        /// </summary>
        public void removeTag()
        {   
            // Get the everything to remove starting from the child going upwards
            Run currentRun = (Run)textElement.Parent;
            // A Run inside a Hyperlink has one extra level between it and the Paragraph.
            Hyperlink hyperlink = currentRun.Parent as Hyperlink;
            Paragraph currentParagraph = (Paragraph)((OpenXmlElement)hyperlink ?? currentRun).Parent;
            OpenXmlElement parent = currentParagraph.Parent;
            
            textElement.Remove();
            removeBookmarks(currentRun);
            
            // After removing the text element, we can see if the Run or anything after that has only properties left
            if ((currentRun.ChildElements.Count() - (currentRun.Elements<RunProperties>().Count() + currentRun.Elements<LastRenderedPageBreak>().Count())) < 1)
                currentRun.Remove();
            if (hyperlink != null && !hyperlink.Elements<Run>().Any())
                hyperlink.Remove();

            // If looking from the other direction. There is more elements than the paragraph itself, so we can do something
            if (parent is Body || (!(parent is Body) && parent.Elements<Paragraph>().Count() > 1))
            {
                // After removing the text element, we can see if the Run or anything after that has only properties left
                removeBookmarks(currentParagraph);
                // ProofError marks count as empty content here, so a paragraph holding only them
                // is removed.
                if ((currentParagraph.ChildElements.Count() - (currentParagraph.Elements<ParagraphProperties>().Count() + currentParagraph.Elements<ProofError>().Count())) < 1)
                        currentParagraph.Remove();
            }

        }


        public void removeBookmarks(OpenXmlElement element)
        {
            // Only bookmark pairs whose start and end both lie within the element are removed. A
            // pair that crosses the element boundary is kept whole. The list is copied first
            // because removing elements changes the tree during the loop.
            foreach (BookmarkStart oldBookmarkStart in element.Descendants<BookmarkStart>().ToList())
            {
                string bookmarkId = oldBookmarkStart.Id;
                if (element.Descendants<BookmarkEnd>().Where(s => s.Id.Value.Equals(bookmarkId)).Count() > 0)
                {
                    element.Descendants<BookmarkStart>().Where(s => s.Id.Value.Equals(bookmarkId)).First().Remove();
                    element.Descendants<BookmarkEnd>().Where(s => s.Id.Value.Equals(bookmarkId)).First().Remove();
                }
            }
        }


        /// <summary>
        /// This method return the StyleElement based on the style name.
        /// </summary>
        public Style getStyleElementFromStyleName(string styleName)
        {
            // Style names are compared without regard to case, and the StyleName element's parent
            // is taken as the Style.
            if (report.document.MainDocumentPart.StyleDefinitionsPart == null || report.document.MainDocumentPart.StyleDefinitionsPart.Styles == null || report.document.MainDocumentPart.StyleDefinitionsPart.Styles.Descendants<StyleName>().Where(s => s.Val.Value.ToLower().Equals(styleName.ToLower())).Count() == 0)
                throw new Exception("Style \"" + styleName + "\" was not found in the document.");
            else
                return (Style)report.document.MainDocumentPart.StyleDefinitionsPart.Styles.Descendants<StyleName>().Where(s => s.Val.Value.ToLower().Equals(styleName.ToLower())).First().Parent;
        }

        
        /// <summary>
        /// This function retruns the parameter object, that can be ste by the expression-parameter (<expression foo='[expression]'> </expression>). It also evaluates the expression.
        /// </summary>
        public object getParameterAsObject(string parameterName)
        {
            // Parameter keys are looked up in lowercase. An expression is evaluated again on each
            // read, against the arguments built in preEvaluateParameters.
            parameterName = parameterName.ToLower();
            object retObj;

            if (parameters.TryGetValue(parameterName, out retObj))
            {
                if (retObj is IExpression)
                    retObj = context.getExpressionEngine().evaluateExpression((IExpression)retObj, expressionArguments);

                if (mandatoryNonEmptyParameters.Contains(parameterName))
                {
                    if (retObj == null || (retObj is string && Convert.ToString(retObj) == ""))
                    {
                        string tagType = this.GetType().Name;
                        // Removes the last three characters of the class name, for example
                        // "ImageTag" becomes "Image", for the message.
                        throw new Exception(tagType.Substring(0, tagType.Length - 3) + " tag must contain a parameter \"" + parameterName + "\" having a non-empty value. Note that parameter's value may be empty because its expression has evaluated as empty.");
                    }
                }

                return retObj;
            }
            else
            {
                if (mandatoryParameters.Contains(parameterName))
                {
                    string tagType = this.GetType().Name;
                    throw new Exception(tagType.Substring(0, tagType.Length - 3) + " tag must contain a parameter \"" + parameterName + "\"");
                }
                else if (optionalParameters.Contains(parameterName))
                {
                    int indexOfParameter = optionalParameters.ToList().IndexOf(parameterName);
                    // Default values are matched to the optional parameters by index, so both
                    // arrays must stay the same length and in the same order.
                    return optionalParametersDefaultValues[indexOfParameter];
                }
                else
                    throw new Exception("Mandatory parameter \"" + parameterName + "\" is not found in the processed tag");
            }

        }


        /// <summary>
        /// This function returns the tag's contents as in string, that can be evaluated as an expression.
        /// </summary>
        public string getParameterAsString(string parameterName)
        {
            try
            {
                var parameter = getParameterAsObject(parameterName);

                if (parameter == null)
                    return null;
                else if (parameter is DateTime) // Format dates, because otherwise convertig dates would give us always the same date format
                    return ((DateTime)parameter).ToString(report.dateFormat);
                else
                    return Convert.ToString(parameter, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new Exception("Converting property \"" + parameterName + "\" to string failed", e);
            }
        }



        /// <summary>
        /// This function returns the tag's contents as in DataFile, that can be evaluated as an expression. Text-based parameters cannot be used here because they cannot be evaluated correctly to data.
        /// </summary>
        public DataFile getParameterAsDataFile(string parameterName)
        {
            try
            {
                var parameter = getParameterAsObject(parameterName);

                if (parameter == null)
                    return null;
                else if (parameter is DataFile)
                    return (DataFile)parameter;
                else
                    throw new Exception("Converting property \"" + parameterName + "\" to byte array failed because values type is \"" + parameter.GetType() + "\"");
            }
            catch (Exception e)
            {
                throw new Exception("Converting property \"" + parameterName + "\" to byte array failed", e);
            }
        }

        

        /// <summary>
        /// This function returns the tag's contents as in boolean, that can be evaluated as an expression.
        /// </summary>
        public bool getParameterAsBoolean(string parameterName)
        {
            try
            {
                // Convert.ToBoolean returns false for null, so a missing optional parameter with a
                // null default counts as false. The strings "true" and "false" are parsed without
                // regard to case.
                return Convert.ToBoolean(getParameterAsObject(parameterName), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new Exception("Converting property \"" + parameterName + "\" to boolean failed (boolean means true or false)", e);
            }
        }


        /// <summary>
        /// This function returns the tag's contents as in double, that can be evaluated as an expression.
        /// </summary>
        public double getParameterAsDouble(string parameterName)
        {
            var parameter = getParameterAsObject(parameterName);

            // Null and the empty string both give NaN rather than an error.
            if (parameter == null)
                return Double.NaN;
            else if (parameter is double || parameter is decimal || parameter is int)
            {
                return Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            }
            else if (parameter is string)
            {
                var someString = (string)parameter;

                if (someString == "")
                    return Double.NaN;

                try
                {
                    return double.Parse((string)parameter, CultureInfo.InvariantCulture.NumberFormat);
                }
                catch (FormatException e)
                {
                    throw new Exception("Converting property \"" + parameterName + "\" to numeric failed", e);
                }
                catch (OverflowException e) // Normally shouldn't be needed because double has a wide range. But if it is a double infinity value, then this is a problem
                {
                    throw new Exception("Converting property \"" + parameterName + "\" to numeric failed", e);
                }
            }
            else
                throw new Exception("Value \"" + Convert.ToString(parameter, CultureInfo.InvariantCulture) + "\" is not valid for converting to numeric (type:" + parameter.GetType() + ")");
        }


        /// <summary>
        /// This function returns the tag's contents as in integer, that can be evaluated as an expression.
        /// </summary>
        public int getParameterAsInteger(string parameterName)
        {
            var parameter = getParameterAsObject(parameterName);

            // Unlike the double conversion, an empty value is an error here. Only int and string
            // inputs are accepted, so a double such as 2.0 is rejected.
            if (parameter == null)
                throw new Exception("Converting property \"" + parameterName + "\" to integer failed");
            else if (parameter is int)
            {
                return (int)parameter;
            }
            else if (parameter is string)
            {
                var someString = (string)parameter;

                if (someString == "")
                    throw new Exception("Converting property \"" + parameterName + "\" to integer failed");

                try
                {
                    return int.Parse((string)parameter, CultureInfo.InvariantCulture.NumberFormat);
                }
                catch (FormatException e)
                {
                    throw new Exception("Converting property \"" + parameterName + "\" to integer failed", e);
                }
                catch (OverflowException e) // The value is outside the range of an integer
                {
                    throw new Exception("Converting property \"" + parameterName + "\" to integer failed", e);
                }
            }
            else
                throw new Exception("Value \"" + Convert.ToString(parameter, CultureInfo.InvariantCulture) + "\" is not valid for converting to integer (type:" + parameter.GetType() + ")");
        }


        /// <summary>
        /// This function instantaites a tag by name
        /// </summary>
        public static TagBase instantiate(string tagType, WordReport report, IContextManager context)
        {
            object[] parameters = new object[2]; // Currently two parameters in tag constructor
            parameters[0] = report;
            parameters[1] = context;

            tagType = tagType.ToLower();
            if (ABBREVIATED_TAG_TYPES.ContainsKey(tagType))
                tagType = ABBREVIATED_TAG_TYPES[tagType];

            // Builds the class name by convention from the type name. For example, "par" becomes
            // "parameter", then "ParameterTag" in this namespace. Type.GetType without an assembly
            // name searches only the calling assembly and the core library.
            Type tag = Type.GetType(typeof(TagBase).Namespace + "." + tagType.Substring(0, 1).ToUpper() + tagType.Substring(1) + "Tag");
            if (tag == null)
                throw new Exception("Unknown tag \"" + tagType + "\". See the available tags in the documentation.");

            // The constructor must take the report and the context in that order. The context is
            // passed as an IContextManager, but the tag constructors take
            // DynamicWordReportsContext.
            return (TagBase)Activator.CreateInstance(tag, parameters);
        }

        public string getTemplateAbsolutePath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return relativePath;

            // A path beginning with "/" is already absolute. A relative path is resolved against
            // the report's folder. For example, a report path "/a/b/r.docx" with "sub.docx" gives
            // "/a/b/sub.docx". A report path with no "/" resolves to "/sub.docx".
            if (relativePath.StartsWith("/") || string.IsNullOrEmpty(report.reportPath))
                return relativePath;

            var index = report.reportPath.LastIndexOf("/");

            string reportFolderFullPath = null;

            if (index == -1)
                reportFolderFullPath = "/";
            else
                reportFolderFullPath = report.reportPath.Substring(0, index + 1);

            return reportFolderFullPath + relativePath;
        }
    }
}
