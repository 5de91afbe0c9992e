/*
 * Replaces a report tag in a Word document with an image, taken either from the "imagedata" data
 * file or, failing that, fetched as a graph from the web services client by object symbol. The
 * bitmap can be trimmed of single-color margins and of fixed pixel margins, and each trim
 * re-encodes it as PNG into a fresh stream. Its pixel size and resolution give a size in
 * centimeters, capped by maxwidth and maxheight (optionally scaled by a percentage) and written as
 * EMUs. Either the picture following the tag in the template gets new image data and extents, or a
 * new PNG image part and inline drawing are added to the tag's run, after which the tag is
 * removed. When a fetch or crop yields nothing, the tag is removed or replaced by the
 * noimagemessage text, and any exception is rethrown wrapped in a ContextException carrying the
 * tag text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Drawing;
using SELVANO.VelveTo.WebServicesExtensions;

namespace SELVANO.VelveTo.DynamicWordReports
{
	/// <summary>
	/// <para>A tag for adding images from graphs or pictures.</para>
	/// 
	/// <para>This tag supports changing the picture size, but in this case the tag tag must be the only thing in its paragraph.
	/// If the tag is in a table, then that table can not be merged when the report is created.</para>
	/// 
	/// <para>The used templates must have high enough resolution to properly display images. Otherwise the automatic resizing
	/// will create low resolution, blurry images.</para>
	/// 
	/// <para>See <i>Gadget designer.pdf, section "Supported image types"</i> for more information.</para>
	/// </summary>
	public class ImageTag : TagBase
	{

		/// <summary>Constructor.</summary>
		public ImageTag(WordReport report, DynamicWordReportsContext context)
			: base(report, context)
		{
			// No parameter is required; all are optional.
			mandatoryParameters = new string[] { };
			mandatoryNonEmptyParameters = new string[] { };
			// This array and optionalParametersDefaultValues are matched by index, so both must
			// keep 17 entries in the same order; for example "crop" defaults to "false",
			// "backgroundcolor" to "FFFFFF" and each crop margin to "0".
			optionalParameters = new string[] { "imagedata", "object", "options", "dpi", "scaling", "maxwidth", "maxheight", "crop", "backgroundcolor", "replace", "noimagemessage", 
				"croptop", "cropright", "cropbottom", "cropleft", VISIBLE_PARAMETER, STYLE_PARAMETER };
			optionalParametersDefaultValues = new string[] { null, null, "", null, null, null, null, "false", "FFFFFF", "false", null, 
				"0", "0", "0", "0", "true", null };
			// These four are the parameters read with getParameterAsObject only after the image's
			// width, height, resolution and format are stored in expressionArguments.
			postProcessingParameters = new string[] { "dpi", "scaling", "maxwidth", "maxheight" };
		}

		/// <summary>See base.</summary>
		public override void processTag()
		{
			// Every failure below, including the explicit throws, reaches the catch at the end and
			// is rewrapped with the tag's contents.
			try
			{
				string objectSymbol = getParameterAsString("object");
				ExpressionLanguage.DataFile imageData = getParameterAsDataFile("imagedata");
				string optionsStr = getParameterAsString("options");
				bool crop = getParameterAsBoolean("crop");
				string backgroundcolor = getParameterAsString("backgroundcolor");
				bool replace = getParameterAsBoolean("replace");
				string noImageText = getParameterAsString("noimagemessage");

				int cropTop = getParameterAsInteger("croptop");
				int cropRight = getParameterAsInteger("cropright");
				int cropBottom = getParameterAsInteger("cropbottom");
				int cropLeft = getParameterAsInteger("cropleft");

				Bitmap image = null;
				MemoryStream stream = null;
				string fileName = "";

				// A non-null "imagedata" wins; "object" is then ignored entirely.
				if (imageData != null)
				{ //If the graph was given as a datafile.
					// An empty data file is not an error: it is logged at INFO and the tag is
					// removed or shows the no-image message.
					if (imageData.size() == 0)
					{
						context.getLogger().writeLog("No image was fetched from attribute \"imagedata\"", LogLevel.INFO);
						if (noImageText == null)
						{
							removeTag();
						}
						else
						{
							((OpenXmlLeafTextElement)textElement).Text = noImageText;
						}
						setStyle();
						return;
					}
					else
					{
						stream = new MemoryStream(imageData.getData());
						image = (Bitmap)System.Drawing.Image.FromStream(stream);
						// Rewinds the stream after FromStream has read it, so FeedData later
						// copies the image bytes from the start.
						stream.Position = 0;
					}
				}
				else
				{ //If the graph symbol was given.
					// Without any image source the text element is just removed, with no message
					// and no style applied.
					if (objectSymbol == null || objectSymbol == "")
					{
						textElement.Remove();
						return;
					}

					string graphType = "png";
					SELVANO.VelveTo.WebServicesExtensions.SELVANOWebServices.BinaryData graphData = null;

					// Forces a type when the caller gave none, matched case-insensitively: ""
					// becomes "type=png" and "width=400" becomes "width=400,type=png".
					if (!optionsStr.ToLower().Contains("type="))
					{
						optionsStr += (optionsStr == "" ? "" : ",") + "type=" + graphType;
					}

					// Only the text before the first comma is sent as the symbol, so "G1,arg" is
					// requested as "G1".
					if (objectSymbol.Contains(","))
					{ //If the object is a command function.
						objectSymbol = objectSymbol.Substring(0, objectSymbol.IndexOf(","));
					}

					graphData = context.getWebServicesClient().getGraph(objectSymbol, optionsStr);

					// A null result, null content or zero-length content all count as no image.
					if (graphData == null || graphData.Content == null || graphData.Content.Length == 0)
					{
						context.getLogger().writeLog("No image was returned by SELVANO Web Services (see previous log line)", LogLevel.INFO);
						if (noImageText == null)
						{
							removeTag();
						}
						else
						{
							((OpenXmlLeafTextElement)textElement).Text = noImageText;
						}
						setStyle();
						return;
					}

					stream = new MemoryStream(graphData.Content);
					image = (Bitmap)System.Drawing.Image.FromStream(stream);
					stream.Position = 0;
					fileName = graphData.FileName;
				}

				if (crop)
				{
					// The color must be exactly six hex digits in RRGGBB order; anything else,
					// such as "#FFFFFF" or "FFF", aborts the tag.
					if (!System.Text.RegularExpressions.Regex.IsMatch(backgroundcolor, "^[0-9a-fA-F]{6}$"))
					{
						throw new Exception("Attribute backgroundcolor is not defined properly");
					}

					string r = backgroundcolor.Substring(0, 2);
					string g = backgroundcolor.Substring(2, 2);
					string b = backgroundcolor.Substring(4, 2);
					// Each pair is parsed as hex, so "FFFFFF" gives red, green and blue of 255.
					System.Drawing.Color color = System.Drawing.Color.FromArgb(Int32.Parse(r, System.Globalization.NumberStyles.HexNumber), Int32.Parse(g, System.Globalization.NumberStyles.HexNumber), Int32.Parse(b, System.Globalization.NumberStyles.HexNumber));

					// A null result means cropping left no image and is handled like a missing
					// image.
					image = QPRWSECommonFunctions.cropSingleColorMarginsFromImage(image, color);
					if (image == null)
					{
						if (noImageText == null)
						{
							removeTag();
						}
						else
						{
							((OpenXmlLeafTextElement)textElement).Text = noImageText;
						}
						setStyle();
						return;
					}
					// The bitmap has changed, so the old stream no longer matches it; the cropped
					// image is saved as PNG into a new stream.
					stream = new MemoryStream();
					image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					stream.Position = 0;
				}

				// Margins are in pixels and only positive values trigger cropping; zero or
				// negative margins leave the image as is.
				if (cropTop > 0 || cropRight > 0 || cropBottom > 0 || cropLeft > 0)
				{
					image = QPRWSECommonFunctions.cropImage(image, cropTop, cropRight, cropBottom, cropLeft);
					if (image == null)
					{
						return;
					}
					stream = new MemoryStream();
					image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					stream.Position = 0;
				}

				//Calculate the size of the image in centimeters.
				expressionArguments["width"] = image.Width;
				// These values are stored before the dpi, maxwidth, maxheight and scaling
				// parameters are read below.
				expressionArguments["height"] = image.Height;
				expressionArguments["horizontaldpi"] = Convert.ToDouble(image.HorizontalResolution, System.Globalization.CultureInfo.InvariantCulture);
				expressionArguments["verticaldpi"] = Convert.ToDouble(image.VerticalResolution, System.Globalization.CultureInfo.InvariantCulture);
				expressionArguments["format"] = (new System.Drawing.ImageFormatConverter().ConvertToString(image.RawFormat)).ToLower();

				object dpiObj = getParameterAsObject("dpi");
				// A missing parameter becomes NaN, which the sizing code treats as "not given";
				// the resolved value is also stored back in expressionArguments.
				double dpi = (dpiObj == null ? double.NaN : Convert.ToDouble(dpiObj, System.Globalization.CultureInfo.InvariantCulture));
				expressionArguments["dpi"] = dpi;

				object maxWidthObj = getParameterAsObject("maxwidth");
				double maxWidth = (maxWidthObj == null ? double.NaN : Convert.ToDouble(maxWidthObj, System.Globalization.CultureInfo.InvariantCulture));
				expressionArguments["maxwidth"] = maxWidth;

				object maxHeightObj = getParameterAsObject("maxheight");
				double maxHeight = (maxHeightObj == null ? double.NaN : Convert.ToDouble(maxHeightObj, System.Globalization.CultureInfo.InvariantCulture));
				expressionArguments["maxheight"] = maxHeight;

				object scalingObj = getParameterAsObject("scaling"); //In percent.
				double scaling = (scalingObj == null ? double.NaN : Convert.ToDouble(scalingObj, System.Globalization.CultureInfo.InvariantCulture));
				expressionArguments["scaling"] = scaling;

				// Pixels divided by pixels per centimeter (dpi / 2.54) give centimeters; a given
				// dpi overrides the image's own resolution. Example: 960 px at 96 dpi gives 960 /
				// 37.8 = 25.4 cm.
				double actualWidth = (double)image.Width / ((!double.IsNaN(dpi) ? dpi : image.HorizontalResolution) / 2.54);
				double actualHeight = (double)image.Height / ((!double.IsNaN(dpi) ? dpi : image.VerticalResolution) / 2.54);

				// The percentage scales the limits, not the image: maxwidth 16 with scaling 50
				// caps width at 8 cm. With no limit given, NaN times the factor stays NaN, so
				// scaling alone changes nothing.
				if (!double.IsNaN(scaling))
				{
					maxWidth *= (scaling / 100.0);
					maxHeight *= (scaling / 100.0);
				}
				// Shrinks to the width limit while keeping the aspect ratio: 25.4 x 12.7 cm with
				// maxwidth 16 becomes 16 x 8 cm. The height limit below is applied afterwards and
				// can shrink both again.
				if (!double.IsNaN(maxWidth) && maxWidth < actualWidth)
				{
					actualHeight = (actualHeight * maxWidth) / actualWidth;
					actualWidth = maxWidth;
				}
				if (!double.IsNaN(maxHeight) && maxHeight < actualHeight)
				{
					actualWidth = (actualWidth * maxHeight) / actualHeight;
					actualHeight = maxHeight;
				}

				// In replace mode the picture placed in the template after the tag is reused:
				// first a drawing in the next run of the same paragraph, otherwise the first
				// drawing in the next paragraph.
				if (replace)
				{
					Drawing drawing;
					// textElement.Parent is the run holding the tag text, and Parent.Parent its
					// paragraph.
					if (textElement.Parent.NextSibling<Run>() != null && textElement.Parent.NextSibling<Run>().Count() > 0 &&
						textElement.Parent.NextSibling<Run>().Descendants<Drawing>() != null && textElement.Parent.NextSibling<Run>().Descendants<Drawing>().Count() > 0)
					{
						drawing = textElement.Parent.NextSibling<Run>().Descendants<Drawing>().FirstOrDefault();
					}
					else
					{
						if (textElement.Parent.Parent.NextSibling<Paragraph>() == null)
						{
							throw new Exception("Paragraph after Image tag was not found");
						}

						if (textElement.Parent.Parent.NextSibling<Paragraph>().Descendants<Drawing>().FirstOrDefault() == null)
						{
							throw new Exception("Picture in next paragraph after Image tag was not found. Make sure the image hasn't been added as an embedded file object.");
						}
						else
						{
							drawing = textElement.Parent.Parent.NextSibling<Paragraph>().Descendants<Drawing>().FirstOrDefault();
						}
					}

					// The blip's Embed value is the relationship id of the picture's image part in
					// the main document part.
					string imageId = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault().Embed;
					ImagePart imagePart = (ImagePart)report.document.MainDocumentPart.GetPartById(imageId);
					if (imagePart == null)
					{
						throw new Exception("Image part with id \"" + imageId + "\" was not found");
					}

					DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent extent = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
					if (extent == null)
					{
						throw new Exception("Picture Extent tag was not found. There is something wrong with the picture");
					}
					DocumentFormat.OpenXml.Drawing.Extents picExtents = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Extents>().FirstOrDefault();
					if (picExtents == null)
					{
						throw new Exception("Picture Extents tag was not found. There is something wrong with the picture");
					}

					// Word measures in EMUs, 360,000 per centimeter, so 16 cm becomes 5,760,000.
					// The layout extent and the picture's own extents are both set so they agree.
					extent.Cx = (int)Math.Round(actualWidth * 360000, 0); //x360,000
					extent.Cy = (int)Math.Round(actualHeight * 360000, 0);
					picExtents.Cx = (int)Math.Round(actualWidth * 360000, 0);
					picExtents.Cy = (int)Math.Round(actualHeight * 360000, 0);

					// Replaces the existing image part's content with the new bytes; the drawing
					// keeps pointing at the same part.
					imagePart.FeedData(stream);
				}
				else
				{
					// New image part for insert mode; its relationship id is what the blip below
					// embeds.
					ImagePart imagePart = report.document.MainDocumentPart.AddImagePart(ImagePartType.Png);
					imagePart.FeedData(stream);
					string imgPartId = report.document.MainDocumentPart.GetIdOfPart(imagePart);

					// Builds an inline picture of the computed size; DocProperties and
					// NonVisualDrawingProperties each get a separate id from
					// context.getUniqueInteger.
					Drawing drawing = new Drawing(
						new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
							new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent()
							{
								Cx = (int)Math.Round(actualWidth * 360000, 0),
								Cy = (int)Math.Round(actualHeight * 360000, 0)
							},
							new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent()
							{
								LeftEdge = 0L,
								TopEdge = 0L,
								RightEdge = 0L,
								BottomEdge = 0L
							},
							new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties()
							{
								Id = context.getUniqueInteger(),
								Name = fileName,
								Title = ""
							},
							new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
								new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks()
								{
									NoChangeAspect = true
								}),
							new DocumentFormat.OpenXml.Drawing.Graphic(
								new DocumentFormat.OpenXml.Drawing.GraphicData(
									new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
										new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
											new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties()
											{
												Id = context.getUniqueInteger(),
												Name = fileName,
												Title = ""
											},
											new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
										new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
											new DocumentFormat.OpenXml.Drawing.Blip(
												new DocumentFormat.OpenXml.Drawing.BlipExtensionList(
													new DocumentFormat.OpenXml.Drawing.BlipExtension()
													{
														Uri = "{" + Guid.NewGuid().ToString() + "}"
													})
												)
											{
												// Links the picture to the image part added above.
												Embed = imgPartId,
												CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.HighQualityPrint
											},
											new DocumentFormat.OpenXml.Drawing.Stretch(
												new DocumentFormat.OpenXml.Drawing.FillRectangle())),
										new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
											new DocumentFormat.OpenXml.Drawing.Transform2D(
												new DocumentFormat.OpenXml.Drawing.Offset()
												{
													X = 0L,
													Y = 0L
												},
												new DocumentFormat.OpenXml.Drawing.Extents()
												{
													Cx = (int)Math.Round(actualWidth * 360000, 0), //x360,000
													Cy = (int)Math.Round(actualHeight * 360000, 0)
												}),
											new DocumentFormat.OpenXml.Drawing.PresetGeometry(
												new DocumentFormat.OpenXml.Drawing.AdjustValueList()
											)
											{
												Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
											}))
								)
								{
									// The standard DrawingML picture namespace, which marks this
									// graphic data as a picture.
									Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
								}
							)
						)
						{
							DistanceFromTop = 0U,
							DistanceFromBottom = 0U,
							DistanceFromLeft = 0U,
							DistanceFromRight = 0U,
							EditId = "50D07946"
						}
					);
					// The drawing goes at the end of the run that holds the tag text.
					textElement.Parent.Append(drawing);
				}
				// Both the replace and the insert path end by removing the tag.
				removeTag();
			}
			catch (Exception e)
			{
				// Rewraps any failure with tagContents so the report error points to the offending
				// tag.
				throw new SELVANO.VelveTo.WebServicesExtensions.ContextException(null, "Tag", tagContents, e);
			}
		}
	}
}
