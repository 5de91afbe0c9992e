/*
 * Loads a Word template into an in-memory package and expands the "<#type name="value" ...>" tags
 * in its text, taking the tag types in the order of the two lists given by TagBase. Text is read
 * per paragraph into continuous blocks, which are cut at tabs, breaks and symbols. Parallel lists
 * hold each block's Text elements and end offsets, so a position in a block maps back to a Text
 * element. Each tag found is parsed, and its Text elements are split and pruned until one element
 * stands for the whole tag; that element's text becomes the tag's output, and the blocks are read
 * again because the document changed. After all tags run, embedded object ids are renewed, field
 * updating is optionally switched on, and the package is saved and reopened so its bytes can be
 * taken, replaced or disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVANO.VelveTo.WebServicesExtensions;
using OpenXmlPowerTools;

namespace SELVANO.VelveTo.DynamicWordReports
{
    /// <summary>
    /// A class for Word report instances
    /// </summary>
    public class WordReport : IDisposable
    {
        /// <summary>
        /// Open over memoryStream. The constructor closes it once to save the finished report and
        /// then opens it again, and replaceReport swaps it for a package read from new bytes.
        /// </summary>
        public WordprocessingDocument document = null;
        private DynamicWordReportsContext context = null;
        public string reportPath;
        /// <summary>
        /// Holds the package bytes that document reads and writes, so it must stay open as long as
        /// document does; Dispose and replaceReport close it.
        /// </summary>
        private MemoryStream memoryStream;
        /// <summary>
        /// Holds the caller's dictionary itself when one is given, otherwise a new empty one;
        /// getReportParameters prints its entries.
        /// </summary>
        public Dictionary<string, object> inputParameters;          // parameter name -> parameter value
        public Dictionary<string, object> parametersAndVariables;   // parameter name -> parameter value      
        public string reportName;
        public string contentDispositionType;
        /// <summary>
        /// These three lists run in parallel and are rebuilt together by getContinuousTextBlocks:
        /// entry n of each describes the same block, giving its joined text, its Text elements in
        /// order, and the block offset where each element ends.
        /// </summary>
        private List<string> continuousTextBlocks = null;
        private List<List<Text>> continuousTextBlockElements = null;
        /// <summary>
        /// Split points are cumulative end offsets: texts "Hi " and "&lt;#att" give [3, 8], so each
        /// element covers from the previous point, or 0, up to but not including its own.
        /// </summary>
        private List<List<int>> continuousTextBlockSplitPoints = null;
        /// <summary>
        /// Set by the constructor after tags run. It is true when the body holds no non-empty text,
        /// drawing, picture, embedded object or table; headers and footers are not checked.
        /// </summary>
        public bool isReportEmpty;
        public string wordFileExtension;
        /// <summary>
        /// Read only after all tags have run, so a change made while tags are processed decides
        /// whether Word is told to update fields on open.
        /// </summary>
        public bool updateFieldsOnOpen;
        /// <summary>
        /// Used by getReportParameters to format values; defaults to yyyy-MM-dd.
        /// </summary>
        public string dateFormat;

        /* Load the template and process all its tags */
        public WordReport(string reportPath, string qprTemplateId, ExpressionLanguage.DataFile templateData, Dictionary<string, object> parameters, DynamicWordReportsContext context)
        {
            this.reportPath = reportPath;
            this.context = context;
            string templateFileName = reportPath;
            byte[] template;
            // The template comes from the first source that applies: non-empty templateData, then
            // the binary data fetched by qprTemplateId, else the file stored at reportPath.
            if (templateData != null && templateData.size() > 0)
                template = templateData.getData();
            else if (!string.IsNullOrEmpty(qprTemplateId))
            {
                var binaryData = context.getWebServicesClient().getBinaryData(qprTemplateId);
                if (binaryData == null)
                    throw new ContextException("Object has no template data", "Template", qprTemplateId);
                template = binaryData.Content;
                // Only this source replaces the file name that reportName is taken from; the other
                // two keep reportPath.
                templateFileName = binaryData.FileName;
            }
            else
                template = context.getFileStore().getFileAsByteArray(reportPath);
            // Writing into an expandable MemoryStream copies the template, so the package can grow
            // while tags change it.
            memoryStream = new MemoryStream();
            memoryStream.Write(template, 0, template.Length);
            document = WordprocessingDocument.Open(memoryStream, true);
            // The extension follows the package type: docm for a macro-enabled document, docx for
            // any other.
            wordFileExtension = document.DocumentType == WordprocessingDocumentType.MacroEnabledDocument ? "docm" : "docx";

            inputParameters = parameters ?? new Dictionary<string, object>();
            parametersAndVariables = new Dictionary<string, object>();
            // A null file name gives an empty report name rather than an exception.
            reportName = Path.GetFileNameWithoutExtension(templateFileName ?? "");
            dateFormat = "yyyy-MM-dd";
            contentDispositionType = "attachment";
            updateFieldsOnOpen = false;

            // The functions of the expression language find the report in the context while its tags run
            WordReport previousWordFile = context.currentWordFile;
            context.currentWordFile = this;
            try
            {
                // All tags of the first list of types are processed before any tag of the second
                // list.
                readAndProcessTags(TagBase.TAG_TYPES_BEFORE_DIRECT_TAGS);
                readAndProcessTags(TagBase.TAG_TYPES_AFTER_DIRECT_TAGS);
            }
            finally
            {
                // Restoring in finally puts the previous report back even when a tag throws.
                context.currentWordFile = previousWordFile;
            }
            // Runs after every tag, so ids created or copied during tag processing are renewed as
            // well.
            fixEmbeddedObjectIds();

            if (updateFieldsOnOpen)
            {
                // The settings part and its root are created when missing. Any existing
                // UpdateFieldsOnOpen is removed first, so exactly one remains, set to true.
                DocumentSettingsPart settingsPart = document.MainDocumentPart.DocumentSettingsPart ?? document.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                if (settingsPart.Settings == null)
                    settingsPart.Settings = new Settings();
                settingsPart.Settings.RemoveAllChildren<UpdateFieldsOnOpen>();
                settingsPart.Settings.AddChild(new UpdateFieldsOnOpen() { Val = true });
            }

            Body body = document.MainDocumentPart.Document.Body;
            // Text made only of spaces counts as content, since only empty strings are ignored.
            isReportEmpty = !body.Descendants<Text>().Any(t => t.Text != "") && !body.Descendants<Drawing>().Any() && !body.Descendants<Picture>().Any() && !body.Descendants<EmbeddedObject>().Any() && !body.Descendants<Table>().Any();

            // Closing the package writes the finished report to the stream; it is then opened again for later changes
            document.Dispose();
            // ToArray copies the saved bytes. The new stream holding them is the one the reopened
            // package edits and that getContentAsByteArray reads.
            byte[] content = memoryStream.ToArray();
            memoryStream = new MemoryStream();
            memoryStream.Write(content, 0, content.Length);
            document = WordprocessingDocument.Open(memoryStream, true);
        }
        
        /* Get a list of all sequential text blocks from the given paragraph */
        private void getContinuousTextBlocks(string tagType = null)
        {
            // Rebuilds all three block lists from scratch, so any index taken from them before the
            // call may point elsewhere afterwards. Callers therefore rescan after each change to
            // the tree.
            List<OpenXmlPart> parts = new List<OpenXmlPart>();
            parts.Add(document.MainDocumentPart.Document.MainDocumentPart);
            parts.AddRange(document.MainDocumentPart.HeaderParts);
            parts.AddRange(document.MainDocumentPart.FooterParts);
            // Endnote and footnote parts may be absent; null entries are skipped in the loop
            // below.
            parts.Add(document.MainDocumentPart.EndnotesPart);
            parts.Add(document.MainDocumentPart.FootnotesPart);
            if (tagType != null)
            {
                // The comments part is searched only for these four tag types; tags of other types
                // inside comments stay as plain text.
                if (tagType == "attribute" ||
                    tagType == "att" ||
                    tagType == "expression" ||
                    tagType == "exp")
                {
                    parts.Add(document.MainDocumentPart.WordprocessingCommentsPart);
                }
            }
            continuousTextBlocks = new List<string>();
            continuousTextBlockElements = new List<List<Text>>();
            continuousTextBlockSplitPoints = new List<List<int>>();
            foreach (OpenXmlPart part in parts)
            {
                if (part != null && part.RootElement != null)
                {
                    // Paragraphs are found at any depth, such as inside tables, but only their
                    // direct Run children are read. Text in runs nested inside other elements does
                    // not reach a block.
                    foreach (Paragraph paragraph in part.RootElement.Descendants<Paragraph>())
                    {
                        getContinuousTextBlocksRuns(paragraph);
                    }
                    // A content control block adds its own blocks from its direct Run children.
                    // Where it holds only paragraphs, this adds an empty block, and those
                    // paragraphs were already read above.
                    foreach (SdtContentBlock sdtcontentblock in part.RootElement.Descendants<SdtContentBlock>())
                    {
                        getContinuousTextBlocksRuns(sdtcontentblock);
                    }
                }
            }
        }

        /* Get a list of all sequential text blocks from the given group of the given text element */
        private void getContinuousTextBlocksRuns(OpenXmlElement element)
        {
            // Opens the lists for the first block of this element. Every element adds at least one
            // block, even with no runs, and all three lists stay equal in length.
            continuousTextBlockElements.Add(new List<Text>());
            continuousTextBlockSplitPoints.Add(new List<int>());            
            string currentTextBlock = "";
            foreach (Run run in element.Elements<Run>())
            {
                // find tags for each group and process them
                foreach (OpenXmlElement ele in run.Elements())
                {
                    if (ele is Text)
                    {
                        currentTextBlock += ((Text)ele).Text;
                        continuousTextBlockElements.Last().Add((Text)ele);
                        // The point is the block length after this text: texts "ab" and "cde" give
                        // points 2 and 5, and an empty Text repeats the previous point.
                        continuousTextBlockSplitPoints.Last().Add(currentTextBlock.Length);
                    }
                    else if (ele is SymbolChar || ele is Break || ele is TabChar)
                    {
                        // A tab, break or symbol ends the block. New lists are opened for the next
                        // block before the finished text is stored, which keeps entry n of all
                        // three lists on the same block; for example "a", tab, "b" yields blocks
                        // "a" and "b" with points [1] and [1].
                        continuousTextBlockElements.Add(new List<Text>());
                        continuousTextBlockSplitPoints.Add(new List<int>());
                        continuousTextBlocks.Add(currentTextBlock);
                        currentTextBlock = "";
                    }
                }
            }
            // The last block is stored after all runs, even when it is empty.
            continuousTextBlocks.Add(currentTextBlock);
        }

        /* Read and process all tags of the given tag types */
        private void readAndProcessTags(string[] tagTypes)
        {
            // Tag types are handled in array order, and each type is repeated until none of its
            // tags is left. A type already passed in this call is not searched again.
            foreach (string tagType in tagTypes)
            {
                // The space after the type keeps a longer type name that shares this prefix from
                // matching; "<#att " does not match "<#attribute ".
                string tagStart = "<#" + tagType + " ";
                bool tagsFound;
                do
                {
                    // Each pass processes only the first tag of the first matching block, then
                    // breaks and reads the blocks again, because processing changes the tree and
                    // the stored indexes no longer fit. The loop ends after a pass finds no tag
                    // start in any block.
                    tagsFound = true;
                    getContinuousTextBlocks(tagType);
                    for (int nb = 0; nb < continuousTextBlocks.Count; nb++)
                    {
                        // first check if there is something to process
                        if (continuousTextBlocks[nb].Contains(tagStart))
                        {
                            // create tag
                            TagBase tag = TagBase.instantiate(tagType, this, context);

                            // get and strip tag start
                            int tagStartIndex = continuousTextBlocks[nb].IndexOf(tagStart);
                            // Parsing runs on the rest of the block from the tag start, so a tag
                            // must not span a tab, break or symbol; otherwise its end is missing
                            // and the parse throws.
                            string tagContent = continuousTextBlocks[nb].Substring(tagStartIndex);
                            // j starts right after the type name. The space that tagStart requires
                            // makes the loop below advance at least once.
                            int j = ("<#" + tagType).Length;
                            while (tagContent[j].Equals(' '))
                            {
                                j++;
                            }

                            // parse all the parameters inside the tag
                            do
                            {
                                // find parameter name
                                int parameterNameLength = tagContent.IndexOf("=", j) - j;
                                // IndexOf returns -1 when no '=' follows, which gives a negative
                                // length, and an '=' right at j gives zero; both mean there is no
                                // parameter name.
                                if (parameterNameLength <= 0)
                                {
                                    throw new ContextException("Fatal error in parsing tag (parameter name at position " + (j + 1) + ")", "Related content", tagContent);
                                }
                                // there is a parameter before '='
                                String paramName = tagContent.Substring(j, parameterNameLength).Trim();
                                // j moves by the trimmed length, so a space between the name and
                                // '=' leaves j on that space and the next check throws.
                                j += paramName.Length;
                                // replace \" inside expression with real "
                                paramName = paramName.Replace("\\\"", "\"");

                                if (tagContent[j] != '=')
                                {
                                    throw new ContextException("Error in parsing a tag (equals sign is missing at position " + (j + 1) + ")", "Related content", tagContent);
                                }
                                j++;

                                // If there is a second ='=', convert an expression to value 
                                bool isExprParameter = false;
                                // A doubled '=' marks the value as an expression, which the
                                // expression engine converts below; a single '=' keeps the value
                                // as a string.
                                if (tagContent[j] == '=')
                                {
                                    isExprParameter = true;
                                    j++;
                                }

                                // Any character in TagBase.QUOTATION_MARKS may open the value and
                                // any of them may close it; the two need not match.
                                if (!TagBase.QUOTATION_MARKS.Contains(tagContent[j]))
                                {
                                    throw new ContextException("Error in parsing a tag (quotation mark is missing at position " + (j + 1) + ")", "Related content:", tagContent);
                                }
                                j++;

                                // Find the ending quotation mark with even number of backslashes before it    
                                int i = j - 1;
                                // The search starts at the value's first character, and a quote
                                // preceded by a backslash is taken as escaped and skipped. An i
                                // below 1 means IndexOfAny found nothing, so the value is
                                // unterminated.
                                do
                                {
                                    i++;
                                    i = tagContent.IndexOfAny(TagBase.QUOTATION_MARKS, i);
                                    if (i < 1)
                                    {
                                        throw new ContextException("Error in parsing tag (end quotation char position at position " + (j + 1) + ")", "Related content", tagContent);
                                    }
                                } while (tagContent[i - 1] == '\\');

                                int parameterLength = i - j;
                                if (parameterLength < 0)
                                {
                                    throw new ContextException("Error in parsing tags (parameter value at position " + (j + 1) + ")", "Related content", tagContent);
                                }
                                // For name="x" the value starts after the opening quote and stops
                                // before i, giving x; an empty value "" gives an empty string.
                                string parameterValue = tagContent.Substring(j, i - j);

                                j = i + 1;
                                // A repeated parameter name within one tag is rejected. The name
                                // is compared after its escaped quotes have been replaced.
                                if (tag.parameters.ContainsKey(paramName))
                                {
                                    throw new ContextException("Error in parsing tag (parameter already exists at position " + (j + 1) + ")", "Related content", tagContent);
                                }
                                // replace “ and ” with ", if replaced report template in Word and quotation isn't recognized 
                                parameterValue = QPRWSECommonFunctions.replaceQuotationMarks(parameterValue);
                                // replace \" inside expression with real "
                                parameterValue = parameterValue.Replace("\\\"", "\"");

                                // Expression values are stored as whatever the engine returns and
                                // all others as strings, each keyed by its name in tag.parameters.
                                object parameterValueObject = parameterValue;
                                if (isExprParameter)
                                {
                                    parameterValueObject = context.getExpressionEngine().convertToExpression(parameterValue);
                                }
                                tag.parameters.Add(paramName, parameterValueObject);

                                // skip forward if there are spaces (must happen before tag end check)
                                while (tagContent.Length > j && tagContent[j].Equals(' ')) j++;
                                // Spaces between parameters are skipped. Running out of text
                                // before '>' means the closing bracket is missing from this block,
                                // while a '>' inside a quoted value was already passed over.
                                if (tagContent.Length <= j)
                                {
                                    throw new ContextException("Tag ended prematurely", "Related content", tagContent);
                                }
                            } while (tagContent[j] != '>');

                            // tag parameters found, replace text
                            tag.tagContents = tagContent.Substring(0, j + 1);
                            // For block "Hi <#att name="x">!" the tag starts at 3 and j stops at
                            // 14 on '>'. The tag therefore covers block offsets 3 to 18, end
                            // exclusive, and tagContents is the 15 characters up to and including
                            // '>'.
                            int tagEndIndexInBlock = tagStartIndex + j + 1; // tag end index in block
                            // The tag's text may be spread over several Text elements and runs.
                            // The returned element is left with no other Text in its run, and
                            // clearing it removes the tag text before the tag writes its output
                            // there.
                            tag.textElement = adjustTextElementForTag(tagStartIndex, tagEndIndexInBlock, nb, tagType); // the text element, where the tag is
                            tag.textElement.Text = "";  // default the tag "output", e.g., no output

                            // preEvaluation may be done here after parameters have been read
                            if (tag.preEvaluateParameters())
                            {
                                // process the tag
                                tag.processTag();
                            }

                            // Output with leading or trailing spaces gets xml:space=preserve so
                            // that Word keeps those spaces.
                            if ((tag.textElement.Text.StartsWith(" ") || tag.textElement.Text.EndsWith(" ")))
                            {
                                tag.textElement.SetAttribute(new OpenXmlAttribute("xml:space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                            }

                            // Clearing the flag makes the outer loop read the blocks again and
                            // look for the next tag of this type, including any that the output
                            // itself contains.
                            tagsFound = false;
                            break;
                        }
                    }
                } while (!tagsFound);
            }
        }

        /* Adjust text element (by splitting or merging) for given tag */
        private Text adjustTextElementForTag(int tagStartInBlock, int tagEndInBlock, int index, string tagType)
        {
            // Isolates the tag's text in five steps. The element holding the tag start is cut
            // where the tag begins, separated from earlier texts of its run, cut where the tag
            // ends and separated from later texts; then the other elements covering the tag are
            // deleted. Each change rereads the blocks so the split points used next are current,
            // and the block index stays valid because splitting adds no tabs or breaks.
            Text textElement = getTextElementByIndex(tagStartInBlock, index); // text 1
            // split start text if needed
            if (tagStartInBlock != 0 && !continuousTextBlockSplitPoints[index].Contains(tagStartInBlock))
            {
                Text cloneElem = (Text)textElement.CloneNode(true); // clone text 1
                textElement.InsertBeforeSelf(cloneElem); // text 2
                // An element "Hi <#att" starting at block offset 0, with the tag at 3, gives 3:
                // the clone before it keeps "Hi " and the element keeps "<#att".
                int subElemIndex = tagStartInBlock - getTextElementtStartIndexInTextBlock(tagStartInBlock, index);
                (cloneElem).Text = cloneElem.Text.Substring(0, subElemIndex);
                if ((cloneElem).Text.StartsWith(" ") || cloneElem.Text.EndsWith(" "))
                {
                    cloneElem.SetAttribute(
                        new DocumentFormat.OpenXml.OpenXmlAttribute("xml:space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                }
                (textElement).Text = textElement.Text.Substring(subElemIndex);
                if ((textElement).Text.StartsWith(" ") || textElement.Text.EndsWith(" "))
                {
                    textElement.SetAttribute(
                        new DocumentFormat.OpenXml.OpenXmlAttribute("xml:space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                }
                getContinuousTextBlocks(tagType);
            }
            // split previous text if needed
            if (textElement.PreviousSibling() != null && textElement.PreviousSibling() is Text) // previous doesn't exist or it isn't text
            {
                // The run is cloned so earlier texts keep the run's properties. The original run
                // loses every Text before the tag element, counted in i, and the clone keeps only
                // its first i Text elements; run ["Hi ", "<#att"] becomes ["Hi "] followed by
                // ["<#att"].
                Run cloneRun = (Run)textElement.Parent.CloneNode(true);
                textElement.Parent.InsertBeforeSelf(cloneRun);
                int i = 0;
                while (textElement.PreviousSibling() != null && textElement.PreviousSibling() is Text) // move two-three-four... to own runs
                {
                    textElement.PreviousSibling().Remove();
                    i++;
                }
                foreach (OpenXmlElement element in cloneRun.Elements<Text>().ToList())
                {
                    // empty own run if needed
                    if (i <= 0) element.Remove();
                    i--;
                }
                getContinuousTextBlocks(tagType);
            }
            // split end text if needed
            if (!continuousTextBlockSplitPoints[index].Contains(tagEndInBlock))
            {
                // The element holding the tag's last character, at tagEndInBlock - 1, is cut, and
                // the text after the tag moves to a clone inserted after it.
                Text lastTextElement = getTextElementByIndex((tagEndInBlock - 1), index);
                Text cloneElem = (Text)lastTextElement.CloneNode(true);
                lastTextElement.InsertAfterSelf(cloneElem);
                // Element " name="x">!" starting at 8, with the tag ending at 18, gives 10: the
                // element keeps " name="x">" and the clone keeps "!".
                int subElemIndex = tagEndInBlock - getTextElementtStartIndexInTextBlock((tagEndInBlock - 1), index);
                (cloneElem).Text = cloneElem.Text.Substring(subElemIndex);
                if ((cloneElem).Text.StartsWith(" ") || cloneElem.Text.EndsWith(" "))
                {
                    cloneElem.SetAttribute(
                        new DocumentFormat.OpenXml.OpenXmlAttribute("xml:space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                }
                (lastTextElement).Text = lastTextElement.Text.Substring(0, subElemIndex);
                if ((lastTextElement).Text.StartsWith(" ") || lastTextElement.Text.EndsWith(" "))
                {
                    lastTextElement.SetAttribute(
                        new DocumentFormat.OpenXml.OpenXmlAttribute("xml:space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                }
                getContinuousTextBlocks(tagType);
            }
            // split next text if needed
            if (textElement.NextSibling() != null && textElement.NextSibling() is Text) // next doesn't exist or it isn't text
            {
                // Mirrors the earlier run split: later texts in the tag element's run move to a
                // clone run after it. The clone keeps only its last i Text elements, found by
                // walking its texts in reverse.
                Run cloneRun = (Run)textElement.Parent.CloneNode(true);
                textElement.Parent.InsertAfterSelf(cloneRun);
                int i = 0;
                while (textElement.NextSibling() != null && textElement.NextSibling() is Text) // move two-three-four... to own runs
                {
                    textElement.NextSibling().Remove();
                    i++;
                }
                foreach (OpenXmlElement element in cloneRun.Elements<Text>().Reverse().ToList())
                {
                    // keep the last i texts, the ones that followed the tag
                    if (i <= 0) element.Remove();
                    i--;
                }
                getContinuousTextBlocks(tagType);
            }
            // merge text elements to one text block
            // starting from the end, because the other way getTextElementByIndex starts to mix indexes
            int textIndex = tagEndInBlock - 1;
            // Each element covering part of the tag after the returned one is removed, along with
            // its run once that run has no Text left; their tag characters are dropped, not
            // copied. The split points are not reread here, so they still describe the block
            // before the removals. From index 17, element " name="x">" starting at 8 is removed,
            // then index 7 reaches the tag element and the loop stops.
            do
            {
                Text goalText = getTextElementByIndex(textIndex, index);
                if (goalText.Equals(textElement)) // reached the actual tag
                {
                    break;
                }
                Run lastParent = (Run)goalText.Parent;
                if (lastParent != null) // delete runs now empty
                {
                    goalText.Remove();
                    if (lastParent.Descendants<Text>().Count() == 0)
                    {
                        lastParent.Remove();
                    }
                }
                // Stepping to one before the removed element's start lands in the element before
                // it.
                textIndex = getTextElementtStartIndexInTextBlock(textIndex, index) - 1; // backwards if want to remove more
            } while (true);
            return textElement;
        }

        /* Returns the first index of the selected text element */
        private int getTextElementtStartIndexInTextBlock(int textIndex, int index)
        {
            // Scans for the first split point beyond textIndex; the element ending there starts at
            // the previous point, or at 0 for the first element. With points [3, 8, 19], index 10
            // gives 8 and index 2 gives 0. An index at or past the last point returns that point,
            // or 0 for a block without texts.
            for (int i = 0; i < continuousTextBlockSplitPoints[index].Count; i++)
            {
                if (continuousTextBlockSplitPoints[index][i] > textIndex)
                {
                    // element starting point
                    return (i > 0 ? continuousTextBlockSplitPoints[index][i - 1] : 0);
                }
            }
            return continuousTextBlockSplitPoints[index].LastOrDefault();
        }

        /* Returns the text element at a certain index inside a continuous text block */
        private Text getTextElementByIndex(int textIndex, int index)
        {
            // Walks back to the last split point at or before textIndex; the element after it
            // holds that character. With points [3, 8, 19], index 3 stops at point 0 and returns
            // element 1, while index 2 finds none and returns element 0. Empty Text elements share
            // a point with the element before them and are passed over.
            int i = continuousTextBlockSplitPoints[index].Count - 1;
            for (; i >= 0; i--)
            {
                if (continuousTextBlockSplitPoints[index][i] <= textIndex)
                {
                    break;
                }
            }
            return continuousTextBlockElements[index][i + 1];
        }

        /// <summary>
        /// Disposing the package first lets it write any pending changes to the stream before that
        /// stream is closed.
        /// </summary>
        public void Dispose()
        {
            // Dispose unmanaged assets
            document.Dispose();
            memoryStream.Close();
            memoryStream.Dispose();
        }

        public void replaceReport(WmlDocument newDocument)
        {
            // The new document's bytes go to a fresh stream, which becomes the one this report
            // owns. The package is then opened over it, so later edits and getContentAsByteArray
            // see the replacement.
            MemoryStream replacedMemoryStream = new MemoryStream();
            newDocument.WriteByteArray(replacedMemoryStream);
            memoryStream.Close();
            memoryStream.Dispose();
            memoryStream = replacedMemoryStream;
            // Put modified content to the document
            document = WordprocessingDocument.Open(replacedMemoryStream, true);
        }

        public byte[] getContentAsByteArray()
        {
            // Returns a copy of the stream's bytes. Edits made through document appear here only
            // once the package has written them to the stream, as the constructor and
            // replaceReport do.
            return memoryStream.ToArray();
        }

        public string getReportParameters()
        {
            // Lists only the caller's input parameters, as name=value pairs joined by ", " with
            // values formatted using dateFormat; no parameters give an empty string.
            List<string> parameters = new List<string>();
            foreach (string key in inputParameters.Keys)
            {
                parameters.Add(key + "=" + QPRWSECommonFunctions.presentObjectAsString(inputParameters[key], dateFormat));
            }
            return String.Join(", ", parameters.ToArray());
        }

        // Shapetype and shape may receive the same id after
        // openxmlpowertools operations, which leads to
        // MS Word report file corrupting
        private void fixEmbeddedObjectIds()
        {
            // Only embedded objects in the main document are visited, and within each only the
            // first shape type, shape and OLE object. Each new GUID is assigned and its reference
            // updated in the same step, so shape.Type keeps pointing at its shape type and the OLE
            // object's ShapeId at its shape.
            foreach (var embeddedObject in document.MainDocumentPart.Document.Descendants<EmbeddedObject>())
            {
                var shapetype = embeddedObject.Descendants<DocumentFormat.OpenXml.Vml.Shapetype>().FirstOrDefault();
                var shape = embeddedObject.Descendants<DocumentFormat.OpenXml.Vml.Shape>().FirstOrDefault();
                var oleObject = embeddedObject.Descendants<DocumentFormat.OpenXml.Vml.Office.OleObject>().FirstOrDefault();

                if ((shapetype != null) && (shape != null))
                {
                    shapetype.Id = System.Guid.NewGuid().ToString();
                    shape.Type = shapetype.Id;
                }

                if ((shape != null) && (oleObject != null))
                {
                    shape.Id = System.Guid.NewGuid().ToString();
                    oleObject.ShapeId = shape.Id;
                }
            }
        }
    }
}
