/*
 * Resizes and re-encodes images held as base64 text. The image is either one image passed in
 * /image or every image node that an XPath selects in a data source. Run checks the parameter
 * names, GetSettings turns them into an AlterImageSettings, and PerformAlterImage checks that
 * object before decoding each image with GetImage. AlterImageInternal works out the target size,
 * redraws the image onto a new bitmap and saves it in the requested or detected format as base64
 * text. For a single image that text becomes the command result; for XPath nodes it replaces each
 * node's value in place, and the result is the number of images changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UnusedMember.Global
    class AlterImage : Commands
    {
        private const string NODE_NOT_FOUND = "The specified XPath did not locate any images.";
        private const string INVALID_FORMAT = "Invalid image format: ";
        private const string FORMAT_NOT_FOUND = "Could not identify the specified image format" +
            " or the format of the original image.";
        private const string INVALID_DATA = "Invalid image data: ";
        private const string IMAGE_DIMENSION_CONFLICT = "Cannot use /maintainproportions=true if both height and width are specified.";
        private const string IMAGE_PARAM_CONFLICT = "/image cannot be specified at the same time as /imagexpath or /imageds";
        private const string IMAGE_PARAM_MISSING = "/image or /imagexpath must be specified";
        private const string INVALID_QUALITY = "/quality must be greater than 0 and less than or equal to 100";
        private const string INVALID_DIMENSION = "Height and width must be greater than 0";
        private const string USAGE = "Usage is:\r\n\r\n" +
                        "AlterImage\r\n" +
                        "\t[/image=The base64 value for an image]\r\n" +
                        "\t[/imagexpath=The XPath for the image(s) to modify]\r\n" +
                        "\t[/imageds=The data source for the image to modify (when using /imagexpath)]\r\n" +
                        "\t[/width=The new width for the images]\r\n" +
                        "\t[/height=The new height for the images]\r\n" +
                        "\t[/maintainproportions=(boolean) Maintain the proportions of the original image(s)]\r\n" +
                        "\t[/quality=(number > 0 and <= 100) the quality for the modified image(s) (only applies to certain formats)]\r\n" +
                        "\t[/format=The new format for the image(s)]\r\n\t";

        private const string Param_Image = "image";
        private const string Param_ImageXPath = "imagexpath";
        private const string Param_ImageDataSource = "imageds";
        private const string Param_Width = "width";
        private const string Param_Height = "height";
        private const string Param_MaintainProportions = "maintainproportions";
        private const string Param_Quality = "quality";
        private const string Param_Format = "format";

        internal override void Run()
        {
            // Only these eight names are handed on as accepted parameters, and ValidateParameters
            // runs with USAGE before any value is read, so a new option must be added here as well
            // as in GetSettings.
            var validParams = PrefixParams(new string[] {}, new string[]
                                                             {
                                                                 Param_Image, Param_ImageXPath, Param_ImageDataSource, Param_Width, Param_Height,
                                                                 Param_MaintainProportions, Param_Quality, Param_Format
                                                             });
            ValidateParameters(validParams, USAGE);

            var settings = GetSettings();
            PerformAlterImage(settings);
        }

        /// <summary>
        /// int.MinValue is the "not given" marker for the three numeric options and is turned into
        /// null here, so a caller who passes int.MinValue is treated as having passed nothing. Zero
        /// and negative values are kept and later rejected by VerifyAlterImageSettings.
        /// </summary>
        private static AlterImageSettings GetSettings()
        {
            var settings = new AlterImageSettings();

            settings.ImageData = GetParamValue(Param_Image, null);
            settings.ImageXPath = GetParamValue(Param_ImageXPath, null);
            settings.ImageDataSource = GetParamValue(Param_ImageDataSource, null);

            var widthSpecified = GetIntParamValue(Param_Width, int.MinValue);
            var heightSpecified = GetIntParamValue(Param_Height, int.MinValue);
            var quality = GetIntParamValue(Param_Quality, int.MinValue);

            settings.Width = (widthSpecified != int.MinValue) ? (int?) widthSpecified : null;
            settings.Height = (heightSpecified != int.MinValue) ? (int?) heightSpecified : null;
            settings.MaintainProportions = GetBoolParamValue(Param_MaintainProportions, false);
            settings.Quality = (quality != int.MinValue) ? (int?) quality : null;
            settings.Format = GetParamValue(Param_Format, null);
            return settings;
        }

        private static void PerformAlterImage(AlterImageSettings settings)
        {
            // Validation runs before any image is decoded, so a bad combination of options fails
            // without touching the data source.
            VerifyAlterImageSettings(settings);

            // A non-null ImageData takes the single-image branch; the verification has already
            // ruled out combining it with /imagexpath or /imageds.
            if (settings.ImageData != null)
            {
                ImageFormat format;
                using (Image image = GetImage(settings.ImageData, out format))
                {
                    string resultImage = AlterImageInternal(settings, image, format);
                    SetResult(resultImage);
                }
            }
            else
            {
                XPathNavigator dataSource = GetDataSource(settings.ImageDataSource);
                // GetValidNodeSet is given NODE_NOT_FOUND as its message for an XPath that selects
                // nothing, and it receives the /imageds value, which stays null when that option
                // is absent.
                XPathNodeIterator nodes = GetValidNodeSet(dataSource, settings.ImageXPath, NODE_NOT_FOUND);

                // Only nodes with non-empty text are decoded and counted, and empty nodes are
                // skipped silently. A node whose text cannot be decoded makes GetImage throw and
                // stops the loop, and nodes handled before it have already been rewritten.
                int numImagesModified = 0;
                foreach (XPathNavigator nav in nodes)
                {
                    if (!String.IsNullOrEmpty(nav.Value))
                    {
                        ImageFormat format;
                        using (Image image = GetImage(nav.Value, out format))
                        {
                            string resultImage = AlterImageInternal(settings, image, format);
                            // The re-encoded base64 replaces the node's text in the data source.
                            nav.SetValue(resultImage);
                        }
                        numImagesModified++;
                    }
                }
                // The count is stored as the result before the zero check, so when nothing changed
                // the result reads 0 while the warning exception propagates and SetSuccess is not
                // reached.
                SetResult(numImagesModified.ToString());
                if (numImagesModified == 0)
                {
                    throw new RulesLibraryException("Warning: No images were found at the specified XPath.");
                }
            }
            SetSuccess(SuccessValue.True);
        }

        private static string AlterImageInternal(AlterImageSettings settings, Image image, ImageFormat originalFormat)
        {
            // Every failure inside this block is rewrapped as a generic rule error with the
            // original as its inner exception. This includes the RulesLibraryException for an
            // unknown /format or a missing encoder.
            try
            {
                Size dimensions = DetermineDimensions(settings, image);
                using (Bitmap resizedImage = new Bitmap(dimensions.Width, dimensions.Height))
                {
                    ImageFormat format = GetFormat(settings.Format, originalFormat);

                    // Quality defaults to 100 when /quality was not given.
                    int quality = settings.Quality ?? 100;

                    using (Graphics g = Graphics.FromImage(resizedImage))
                    {
                        // The source is scaled into the whole target rectangle, so a size with a
                        // different aspect ratio stretches the image rather than cropping it.
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(image, 0, 0, dimensions.Width, dimensions.Height);
                    }

                    return ImageToBytes(resizedImage, format, quality);
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred executing the rule.", ex);
            }
        }

        /// <summary>
        /// An empty or absent /format keeps the format detected from the input. Otherwise the name
        /// is matched case-insensitively, with jpg/jpeg and tif/tiff as aliases, and any other name
        /// throws INVALID_FORMAT with the name appended.
        /// </summary>
        private static ImageFormat GetFormat(string formatString, ImageFormat originalFormat)
        {
            ImageFormat format;
            if (String.IsNullOrEmpty(formatString))
            {
                format = originalFormat;
            }
            else
            {
                switch (formatString.ToLowerInvariant())
                {
                    case "jpg":
                    case "jpeg":
                        format = ImageFormat.Jpeg;
                        break;
                    case "gif":
                        format = ImageFormat.Gif;
                        break;
                    case "png":
                        format = ImageFormat.Png;
                        break;
                    case "bmp":
                        format = ImageFormat.Bmp;
                        break;
                    case "tif":
                    case "tiff":
                        format = ImageFormat.Tiff;
                        break;
                    default:
                        throw new RulesLibraryException(INVALID_FORMAT + formatString);
                }
            }

            return format;
        }

        private static string ImageToBytes(Image image, ImageFormat format, int quality)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The same quality parameter is passed whatever the format, and GetCodec throws if
                // no installed encoder matches.
                ImageCodecInfo codec = GetCodec(format);
                var encoderParameters = new EncoderParameters(1);
                var encoderParameter = new EncoderParameter(Encoder.Quality, quality);
                encoderParameters.Param[0] = encoderParameter;
                image.Save(stream, codec, encoderParameters);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static ImageCodecInfo GetCodec(ImageFormat imageFormat)
        {
            // Encoders are found by comparing each codec's FormatID with the ImageFormat's Guid.
            // This is why the format objects from GetFormat or GetFormatFromBase64 can be used
            // directly; if none matches, FORMAT_NOT_FOUND is thrown.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < codecs.Length; i++)
            {
                ImageCodecInfo codec = codecs[i];
                if (codec.FormatID == imageFormat.Guid)
                {
                    return codec;
                }
            }

            throw new RulesLibraryException(FORMAT_NOT_FOUND);
        }

        /// <summary>
        /// With both sides given, the output has exactly that size. With one side given, the other
        /// side comes from DetermineDimension. With neither given, the original size is kept.
        /// </summary>
        private static Size DetermineDimensions(AlterImageSettings settings, Image image)
        {
            int width;
            int height;
            if ((settings.Height != null) && (settings.Width != null))
            {
                width = settings.Width.Value;
                height = settings.Height.Value;
            }
            else if (settings.Height != null)
            {
                width = DetermineDimension(settings.Height.Value, image.Height, image.Width, settings.MaintainProportions);
                height = settings.Height.Value;
            }
            else if (settings.Width != null)
            {
                width = settings.Width.Value;
                height = DetermineDimension(settings.Width.Value, image.Width, image.Height, settings.MaintainProportions);
            }
            else
            {
                width = image.Width;
                height = image.Height;
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Scales the unspecified side by newDimension / originalDimension and truncates the
        /// result. Example: an 800x600 image with /height=300 and proportions kept gives width
        /// (int)(800*300/600.0) = 400. Without proportions the other side is returned unchanged, so
        /// /height=300 yields 800x300.
        /// </summary>
        private static int DetermineDimension(int newDimension, int originalDimension, int originalOtherDimension, bool maintainProportions)
        {
            if (maintainProportions)
            {
                return (int)(originalOtherDimension * (double)newDimension / originalDimension);
            }
            return originalOtherDimension;
        }

        private static Image GetImage(string imageBase64, out ImageFormat format)
        {
            try
            {
                // Any failure while decoding the base64, reading the image or detecting its format
                // is reported as INVALID_DATA followed by the whole base64 input.
                byte[] imageBytes = Convert.FromBase64String(imageBase64);
                Image image = Image.FromStream(new MemoryStream(imageBytes));
                // The format is taken from the leading base64 characters, not from the decoded
                // Image, and it sets the output format when /format is absent.
                format = GetFormatFromBase64(imageBase64);
                return image;
            }
            catch (Exception)
            {
                throw new RulesLibraryException(INVALID_DATA + imageBase64);
            }
        }

        private static ImageFormat GetFormatFromBase64(string imageBase64)
        {
            // Compares the first four base64 characters with the signature constants. Inputs
            // shorter than four characters, or with no matching prefix, fall back to Bmp.
            if (imageBase64.Length >= 4)
            {
                string format = imageBase64.Substring(0, 4);
                switch (format)
                {
                    case BASE64_SIGNATURE_GIF: return ImageFormat.Gif;
                    case BASE64_SIGNATURE_PNG: return ImageFormat.Png;
                    case BASE64_SIGNATURE_JPG: return ImageFormat.Jpeg;
                    case BASE64_SIGNATURE_TIF: return ImageFormat.Tiff;
                }
            }
            return ImageFormat.Bmp;
        }

        private static void VerifyAlterImageSettings(AlterImageSettings settings)
        {
            // The checks run in this order, so the first rule that fails decides the message:
            // proportions with both sides, then a non-positive size, then /image mixed with the
            // XPath options, then no image source, then quality outside 1 to 100.
            if (settings.Height.HasValue && settings.Width.HasValue && settings.MaintainProportions)
            {
                throw new RulesLibraryException(IMAGE_DIMENSION_CONFLICT);
            }
            if ((settings.Height != null && settings.Height.Value <= 0) ||
                (settings.Width != null && settings.Width.Value <= 0))
            {
                throw new RulesLibraryException(INVALID_DIMENSION);
            }

            if (settings.ImageData != null && (settings.ImageXPath != null || settings.ImageDataSource != null))
            {
                throw new RulesLibraryException(IMAGE_PARAM_CONFLICT);
            }

            // Giving only /imageds, without /imagexpath or /image, fails here with the usage text
            // appended.
            if (settings.ImageData == null && settings.ImageXPath == null)
            {
                throw new RulesLibraryException(IMAGE_PARAM_MISSING + "\r\n\r\n" + USAGE);
            }
            if (settings.Quality != null && (settings.Quality.Value <= 0 || settings.Quality.Value > 100))
            {
                throw new RulesLibraryException(INVALID_QUALITY);
            }
        }
    }
}
