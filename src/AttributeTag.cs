/*
 * Renders one attribute of one or more objects into the tag's text element. A lone object name is
 * read directly through the web services client. A comma list, or a chain of relations given in
 * followrelations, is resolved through object queries whose values are joined with the separator.
 * An optional expression reshapes each value, which it sees as the variable value. The joined text
 * is split on CRLF and written back as the text element followed by Break and Text pairs, and the
 * style is applied last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.WebServicesExtensions;
using SELVANO.VelveTo.WebServicesExtensions.SELVANOWebServices;

namespace SELVANO.VelveTo.DynamicWordReports {
    /// <summary>
    /// Handles attribute tag: [SELVANO.Attribute(object=/function/*, attribute=/attribute/"name")]
    /// attribute is mandatory parameter, other parameters are optional
    /// returns selected attribute for selected object
    /// </summary>
    public class AttributeTag : TagBase {

        /// <summary>
        /// WEB_SERVICE_SEPARATOR joins names into the bracketed list sent to queryObjects and
        /// splits the comma lists that queries return; INPUT_SEPARATOR splits the comma lists given
        /// in tag parameters.
        /// </summary>
        public static String[] WEB_SERVICE_SEPARATOR = new String[] { "," };
        public static char[] INPUT_SEPARATOR = new char[] { ',' };

        public AttributeTag(WordReport report, DynamicWordReportsContext context)
            : base(report, context) {
            // Defaults pair with optionalParameters by position, so separator defaults to CRLF,
            // which puts each joined value on its own line, and sortby defaults to name.
            mandatoryParameters = new String[] {};
            mandatoryNonEmptyParameters = new String[] { "attribute" };
            optionalParameters = new String[] { "object", "options", "expression", "followrelations", "separator", "sortby", VISIBLE_PARAMETER, STYLE_PARAMETER };
            optionalParametersDefaultValues = new String[] { null, "", null, null, "\r\n", "name", "true", null };
            postProcessingParameters = new String[] { "expression" };
        }

        public override void processTag() {
            try {
                String objectNames = getParameterAsString("object");
                String attrName = getParameterAsString("attribute");
                String options = getParameterAsString("options");
                String expression = getParameterAsString("expression");
                String followRelations = getParameterAsString("followrelations");
                String separator = getParameterAsString("separator");
                String sortBy = getParameterAsString("sortby");

                // With no object there is nothing to look up, so the placeholder is blanked and
                // the method returns before setStyle.
                if (String.IsNullOrEmpty(objectNames)) {
                    textElement.Text = "";
                    return;
                }


                String strAttr = "";
                // singleObject stays false when followrelations is given or the name list has a
                // comma; both cases fall through to the query branch below, where sortby and
                // separator apply.
                bool singleObject = false;
                if (followRelations == null || followRelations == "") {
                    //return one object
                    if (!objectNames.Contains(",")) {  // no commas, only one object
                        singleObject = true;
                        strAttr = context.getWebServicesClient().getAttributeAsString(objectNames, attrName, options);
                        if (expression != null && expression != "") { //expression is used; value only can be referred from expression
                            // value is added first, so a report parameter or variable also named
                            // value cannot replace it; every other parameter and variable is
                            // visible to the expression.
                            Dictionary<String, object> contextVariables = new Dictionary<string, object>();
                            contextVariables.Add("value", strAttr);
                            foreach (String param in report.parametersAndVariables.Keys) {
                                if (!contextVariables.Keys.Contains(param)) {
                                    contextVariables.Add(param, report.parametersAndVariables[param]);
                                }
                            }
                            object result = context.getExpressionEngine().evaluateExpression<object>(expression, contextVariables);
                            if (result == null) {
                                strAttr = "";
                            } else if (result is DateTime) {
                                DateTime dateResult = (DateTime)result;
                                dateResult = dateResult.ToLocalTime();
                                strAttr = dateResult.ToString(report.dateFormat);
                            } else if (result is String) {
                                strAttr = (String)result;
                            } else {
                                strAttr = Convert.ToString(result, CultureInfo.InvariantCulture);
                            }
                        }
                        //there is only one attribute value
                    }

                }

                if (!singleObject) {
                    String[] objectNamesArray;

                    //followrelations is defined, following specified relations and get all values

                    if (followRelations != null && followRelations != "") {
                        // Relations are walked in order, each step replacing the current set with
                        // the targets reached from it: root X through relation a gives {Y,Z}, then
                        // {Y,Z} through b gives the final names. The HashSets drop targets reached
                        // from several sources.
                        String[] relations = followRelations.Split(INPUT_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                        HashSet<String> uniqueObjs = new HashSet<string>();
                        uniqueObjs = new HashSet<string>(objectNames.Split(INPUT_SEPARATOR)); //start from root object
                        // newObjs starts as the roots, so a followrelations value holding no
                        // relation names, such as a lone comma, leaves the roots as the result.
                        HashSet<String> newObjs = uniqueObjs;
                        foreach (String relation in relations) {
                            //loop through specified relations
                            newObjs = new HashSet<string>();
                            String[] uniqueObjsArray = new String[uniqueObjs.Count];
                            uniqueObjs.CopyTo(uniqueObjsArray);

                            // Each returned object's first child holds a comma list of target
                            // names; objects with no children or an empty value add nothing.
                            ResultSet queryResult = context.getWebServicesClient().queryObjects("[" + String.Join(WEB_SERVICE_SEPARATOR[0], uniqueObjsArray) + "]", "", sortBy, "related(relation=\"" + relation + "\")", options);
                            for (int i = 0; queryResult != null && queryResult.ChildElements != null && i < queryResult.ChildElements.Length; i++) {
                                if (queryResult.ChildElements[i].ChildElements != null && queryResult.ChildElements[i].ChildElements.Length > 0) {
                                    if (((ResultObject)queryResult.ChildElements[i]).ChildElements[0].Value != "") {
                                        foreach (String objName in ((ResultObject)queryResult.ChildElements[i]).ChildElements[0].Value.Split(WEB_SERVICE_SEPARATOR, StringSplitOptions.RemoveEmptyEntries)) {
                                            newObjs.Add(objName);
                                        }
                                    }
                                }
                            }
                            uniqueObjs = newObjs;  //find objects with next relation
                        }
                        //convert unique relation target names to a string array
                        objectNamesArray = new String[newObjs.Count];
                        newObjs.CopyTo(objectNamesArray);
                    } else {
                        objectNamesArray = objectNames.Split(INPUT_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                    }

                    // One query fetches the attribute for all names, ordered by sortby; the first
                    // child of each returned object carries its value.
                    ResultSet result = context.getWebServicesClient().queryObjects("[" + String.Join(WEB_SERVICE_SEPARATOR[0], objectNamesArray) + "]", "", sortBy, attrName, options);
                    List<String> strs = new List<String>();

                    for (int i = 0; result != null && result.ChildElements != null && i < result.ChildElements.Length; i++) {
                        if (result.ChildElements[i].ChildElements != null && result.ChildElements[i].ChildElements.Length > 0) {
                            if (((ResultObject)result.ChildElements[i]).ChildElements[0].Value != "") {
                                string attrVal = ((ResultObject)result.ChildElements[i]).ChildElements[0].Value;  //get value from one object
                                if (expression != null && expression != "") {
                                    // Here the expression sees expressionArguments with value
                                    // overwritten per object, not the dictionary built in the
                                    // single-object path, and its result gets no DateTime
                                    // handling.
                                    expressionArguments["value"] = attrVal;
                                    attrVal = Convert.ToString(context.getExpressionEngine().evaluateExpression<object>(expression, expressionArguments), CultureInfo.InvariantCulture);
                                }
                                // Values empty before or after the expression are left out, so
                                // they add no blank separators to the join.
                                if (attrVal != null && attrVal != "") {
                                    strs.Add(attrVal);
                                }
                            }
                        }
                    }
                    // With the default CRLF separator, values A and B become A\r\nB, which the
                    // splitting below turns into two lines.
                    strAttr = String.Join(separator, strs);
                }

                if (strAttr == null) {
                    strAttr = "";
                }
                //handle new lines
                string[] lines = strAttr.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length > 0) {
                    // The first line reuses the existing text element; invalid XML characters are
                    // removed from every line.
                    textElement.Text = QPRWSECommonFunctions.removeInvalidXMLChars(lines[0]);
                } else {
                    textElement.Text = "";
                }
                var previousBr = textElement as OpenXmlElement;
                // Each further line goes in as a Break and a new Text after the previously
                // inserted Text, keeping order: text1, break, text2, break, text3.
                for (int i = 1; i < lines.Length; i++) {
                    //add line breaks and new lines
                    Break br = new Break();
                    Text txText = new Text(QPRWSECommonFunctions.removeInvalidXMLChars(lines[i]));
                    previousBr.InsertAfterSelf(br);
                    br.InsertAfterSelf(txText);
                    previousBr = txText;
                }
                setStyle();

            } catch (Exception e) {
                // Any failure, including from the web services or expression engine, is rethrown
                // as a ContextException carrying the tag's contents.
                throw new ContextException(null, "Tag", tagContents, e);
            }
        }

    }
}
