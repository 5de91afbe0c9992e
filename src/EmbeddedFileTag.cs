/*
 * Embeds a file as an OLE object in the report, either by creating a new object drawn as an icon
 * in the tag's run or by refilling an OLE object that already follows the tag. The optional icon
 * is decoded with System.Drawing only to read its pixel size and format, which set the VML shape
 * style and the image part type. Both modes first resolve a file part and an image part, then feed
 * them the file bytes and icon bytes, and finally remove the tag text. Missing file data only logs
 * a warning and removes the tag.
 */
using System;
using SELVANO.VelveTo.WebServicesExtensions;
using DocumentFormat.OpenXml.Packaging;
using SELVANO.VelveTo.ExpressionLanguage;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SELVANO.VelveTo.DynamicWordReports
{
    public class EmbeddedfileTag : TagBase
    {
        /// <summary>
        /// A content type containing this string is stored as an embedded package part; all others
        /// go to an embedded object part.
        /// </summary>
        public static  string[] OFFICE_MIME_TYPES_PREFIX = { "application/vnd.openxmlformats-officedocument" };
        /// <summary>
        /// OLE program ids of the Office Open XML documents; any other file is embedded as a package.
        /// </summary>
        public static Dictionary<string, string> PROG_IDS = new Dictionary<string, string>() {
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Word.Document.12" },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Excel.Sheet.12" },
            { "application/vnd.openxmlformats-officedocument.presentationml.presentation", "PowerPoint.Show.12" }
        };
        public EmbeddedfileTag(WordReport report, DynamicWordReportsContext context) : base(report, context)
        {
            // filedata must be present but may be empty, which is handled below by skipping the
            // tag; contenttype must be non-empty.
            mandatoryParameters = new string[] { "filedata" };
            mandatoryNonEmptyParameters = new string[] { "contenttype" };
            optionalParameters = new string[] { "icondata", "replace",VISIBLE_PARAMETER };
            // Defaults: no icon, replace false, visible true.
            optionalParametersDefaultValues = new string[] { null, "false" ,"true"};
        }
        public override void processTag()
        {
            try
            {
                //Set parameters
                DataFile fileData = getParameterAsDataFile("filedata");
                string contentType = getParameterAsString("contenttype");
                DataFile iconData = getParameterAsDataFile("icondata");
                bool replace = getParameterAsBoolean("replace");

                // With nothing to embed, the tag text is removed and processing ends without an
                // error.
                if (fileData == null || fileData.size() == 0)
                {
                    context.getLogger().writeLog("No file data was got from attribute \"filedata\"", LogLevel.WARN);
                    //There is no data, so this tag will be skipped
                    this.removeTag();
                    return;
                }
                // A missing icon is only a warning here; it becomes an error later when a new
                // object is created or the replaced object is drawn as an icon.
                if (iconData == null || iconData.size() == 0)
                {
                    context.getLogger().writeLog("No file data was got from attribute \"icondata\"", LogLevel.WARN);
                }
                string imageStyle = "";
                Image image = null;
                System.Drawing.Imaging.ImageFormat imageFormat = null;
                if (iconData != null && iconData.size() > 0)
                {
                    // The icon is decoded only for its size and format; the bytes stored in the
                    // image part come from iconData itself.
                    using (MemoryStream ms = new MemoryStream(iconData.getData()))
                    {
                        image = Image.FromStream(ms);
                    }
                    imageFormat = image.RawFormat;
                    //The CultureInfo is used so that numbers in this string are written the same way regardless of current user culture.
                    imageStyle = "width:" + Convert.ToString(image.Width, CultureInfo.InvariantCulture).Replace(",", ".") + "px;height:" + Convert.ToString(image.Height, CultureInfo.InvariantCulture).Replace(",", ".") + "px";
                    image.Dispose();
                }
                OpenXmlPart filePart;
                ImagePart imagePart;
                // Replace mode reuses the parts of an existing OLE object, so its relationships
                // stay intact and only their data changes.
                if (replace)
                {
                    OleObject oleObject;
                    ImageData imageData;
                    //If the next run contains an ole object after this run:
                    if (textElement.Parent.NextSibling<Run>() != null && textElement.Parent.NextSibling<Run>().Count() > 0 &&
                        textElement.Parent.NextSibling<Run>().Descendants<OleObject>() != null && textElement.Parent.NextSibling<Run>().Descendants<OleObject>().Count() > 0)
                    {
                        // The run right after the tag's run is searched first; the image data is
                        // taken from that same run.
                        oleObject = textElement.Parent.NextSibling<Run>().Descendants<OleObject>().FirstOrDefault();
                        imageData = textElement.Parent.NextSibling<Run>().Descendants<ImageData>().FirstOrDefault();
                    }
                    //Otherwise the next paragraph must contain an ole object
                    else
                    {
                        // Otherwise the paragraph after the tag's paragraph must contain an OLE
                        // object, or processing stops with an error.
                        if (textElement.Parent.Parent.NextSibling<Paragraph>() == null)
                            throw new Exception("Next paragraph after this tag was expected but not found");
                        if (textElement.Parent.Parent.NextSibling<Paragraph>().Descendants<OleObject>().FirstOrDefault() == null)
                            throw new Exception("OLE object in the next paragraph was expected by not was not found");
                        oleObject = textElement.Parent.Parent.NextSibling<Paragraph>().Descendants<OleObject>().FirstOrDefault();
                        imageData = textElement.Parent.Parent.NextSibling<Paragraph>().Descendants<ImageData>().FirstOrDefault();
                    }
                    // Only objects displayed as an icon get their shape resized to the new icon;
                    // objects displaying content keep their shape style.
                    if (oleObject.DrawAspect == OleDrawAspectValues.Icon)
                    {
                        if (iconData == null || iconData.size() == 0)
                            throw new Exception("An image in \"icondata\" needs to be provided when \"replace\" parameter is false");
                        ((Shape)imageData.Parent).Style = imageStyle;
                    }
                    //Since this is a replacement of existing OLE object, get the target embedded package with the same id as the old one and feed it with the enw data.
                    filePart = report.document.MainDocumentPart.GetPartById(oleObject.Id);
                    // The existing object's relationship id is kept, so the object element still
                    // points to the part whose data is replaced below.
                    if (filePart == null)
                        throw new Exception("Embedded package part with id \"" + oleObject.Id + "\" was not found");
                    // The picture part is found through the relationship id of the shape's image
                    // data and cast to ImagePart.
                    imagePart = (ImagePart)report.document.MainDocumentPart.GetPartById(imageData.RelationshipId);
                    if (imagePart == null)
                        throw new Exception("Image part with id \"" + imageData.Id + "\" was not found");
                }
                else
                {
                    // A new object is always drawn as an icon, so an icon image is required here.
                    if (iconData == null || iconData.size() == 0)
                        throw new Exception("An image in \"icondata\" needs to be provided when \"replace\" parameter is false");
                    //Creatin a new OLE object, so check first that everything needed is provided:
                    if (arrayContains(OFFICE_MIME_TYPES_PREFIX,contentType))
                    {
                        // Office Open XML types become embedded packages; other types become
                        // embedded objects.
                        filePart = report.document.MainDocumentPart.AddEmbeddedPackagePart(contentType);
                    }
                    else
                    {
                        filePart = report.document.MainDocumentPart.AddEmbeddedObjectPart(contentType);
                    }
                    //ID is needed for the ole object inside the report
                    string relationshipId = report.document.MainDocumentPart.GetIdOfPart(filePart);
                    //Add the image
                    imagePart = report.document.MainDocumentPart.AddImagePart(convertToOpenXMLImageFormat(imageFormat));
                    // These relationship ids link the new VML image data and the OLE object to
                    // their parts.
                    string relationshipIdImagePart = report.document.MainDocumentPart.GetIdOfPart(imagePart);
                    EmbeddedObject embeddedObject = new EmbeddedObject();
                    // One generated id serves as both the shape Id and the OleObject ShapeId,
                    // which ties the object to its shape.
                    string shapeId = QPRWSECommonFunctions.getUniqueXmlItemID();
                    //Add the ole object embedded in shape element with styles
                    Shape embedShape = new Shape() { Id = shapeId, Style = imageStyle, Ole = null };
                    ImageData imageData = new ImageData() { Title = "", RelationshipId = relationshipIdImagePart };
                    embedShape.Append(imageData);
                    // Word, Excel and PowerPoint content types get their ProgId from PROG_IDS; any
                    // other type uses "Package".
                    OleObject oleObject1 = new OleObject() { Type = OleValues.Embed, ProgId = PROG_IDS.ContainsKey(contentType) ? PROG_IDS[contentType] : "Package", ShapeId = shapeId, DrawAspect = OleDrawAspectValues.Icon, ObjectId = QPRWSECommonFunctions.getUniqueXmlItemID(), Id = relationshipId };
                    embeddedObject.Append(embedShape);
                    embeddedObject.Append(oleObject1);
                    // The object is appended to the run holding the tag text, which is removed at
                    // the end, so only the object remains there.
                    textElement.Parent.Append(embeddedObject);
                }
                // Feeding the part replaces its content, which is how replace mode swaps in the
                // new file.
                using (MemoryStream ms = new MemoryStream(fileData.getData()))
                {
                    filePart.FeedData(ms);
                }
                // In replace mode with no icon given, the image part keeps its old picture.
                if (iconData != null && iconData.size() > 0)
                {
                    using (MemoryStream ms = new MemoryStream(iconData.getData()))
                    {
                        imagePart.FeedData(ms);
                    }
                }
                removeTag();
            }
            catch (Exception e)
            {
                throw new ContextException(null, "Tag", tagContents, e);
            }
        }
        /// <summary>
        /// Returns true when any entry occurs anywhere in searchString, not only at its start: a
        /// wordprocessingml content type matches, while application/pdf does not.
        /// </summary>
        private static bool arrayContains(string[] array, string searchString)
        {
            foreach (string str in array)
            {
                if (searchString.Contains(str))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Maps a System.Drawing format to an Open XML image part type. Exif is stored as Tiff,
        /// MemoryBmp as Bmp, and any unlisted format falls back to Png.
        /// </summary>
        private static ImagePartType convertToOpenXMLImageFormat(ImageFormat imageFormat)
        {
            if (imageFormat.Equals(ImageFormat.Bmp))
            {
                return ImagePartType.Bmp;
            }
            else if (imageFormat.Equals(ImageFormat.Emf))
            {
                return ImagePartType.Emf;
            }
            else if (imageFormat.Equals(ImageFormat.Exif))
            {
                return ImagePartType.Tiff;
            }
            else if (imageFormat.Equals(ImageFormat.Gif))
            {
                return ImagePartType.Gif;
            }
            else if (imageFormat.Equals(ImageFormat.Icon))
            {
                return ImagePartType.Icon;
            }
            else if (imageFormat.Equals(ImageFormat.Jpeg))
            {
                return ImagePartType.Jpeg;
            }
            else if (imageFormat.Equals(ImageFormat.MemoryBmp))
            {
                return ImagePartType.Bmp;
            }
            else if (imageFormat.Equals(ImageFormat.Png))
            {
                return ImagePartType.Png;
            }
            else if (imageFormat.Equals(ImageFormat.Tiff))
            {
                return ImagePartType.Tiff;
            }
            else if (imageFormat.Equals(ImageFormat.Wmf))
            {
                return ImagePartType.Wmf;
            }
            else
            {
                return ImagePartType.Png;
            }
        }
    }
}
