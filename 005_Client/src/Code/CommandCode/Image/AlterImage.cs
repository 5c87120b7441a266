/*
 * Resizes and re-encodes base64 images, either a single image given directly or each non-empty
 * node selected by an XPath in a data source. Run validates the parameter names, GetSettings turns
 * the parameters into an AlterImageSettings, and PerformAlterImage checks those settings before
 * decoding anything. Each image is then drawn onto a bitmap of the computed size and saved with
 * the chosen codec and quality, and the new base64 text becomes the result or replaces the node
 * value. Every decoded image is disposed after processing, and failures surface as
 * RulesLibraryException.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	internal class AlterImage : Commands
	{
		#region Constants

		private const string NODE_NOT_FOUND = "The specified XPath did not locate any images.";

		private const string INVALID_FORMAT = "Invalid image format: ";
		private const string FORMAT_NOT_FOUND = "Could not identify the specified image format or the format of the original image.";

		private const string INVALID_DATA = "Invalid image data: ";

		private const string IMAGE_DIMENSION_CONFLICT = "Cannot use /maintainproportions=true if both height and width are specified.";

		private const string IMAGE_PARAM_CONFLICT = "/image cannot be specified at the same time as /imagexpath or /imageds";
		private const string IMAGE_PARAM_MISSING = "/image or /imagexpath must be specified";

		private const string INVALID_QUALITY = "/quality must be greater than 0 and less than or equal to 100";

		private const string INVALID_DIMENSION = "Height and width must be greater than 0";

		private const string USAGE = @"Usage is:

AlterImage
	[/image=The base64 value for an image]
	[/imagexpath=The XPath for the image(s) to modify]
	[/imageds=The data source for the image to modify (when using /imagexpath)]
	[/width=The new height for the images]
	[/height=The new width for the images]
	[/maintainproportions=(boolean) Maintain the proportions of the original image(s)]
	[/quality=(number > 0 and <= 100) the quality for the modified image(s) (only applies to certain formats)]
	[/format=The new format for the image(s)]
	";

		private const string Param_Image = "image";
		private const string Param_ImageXPath = "imagexpath";
		private const string Param_ImageDataSource = "imageds";
		private const string Param_Width = "width";
		private const string Param_Height = "height";
		private const string Param_MaintainProportions = "maintainproportions";
		private const string Param_Quality = "quality";
		private const string Param_Format = "format";
		#endregion

		#region Server specific
		internal override void Run()
		{
			string[] validParams = PrefixParams(new string[0], new [] { Param_Image, Param_ImageXPath, Param_ImageDataSource, Param_Width, Param_Height, Param_MaintainProportions, Param_Quality, Param_Format });
			ValidateParameters(validParams, USAGE);

			AlterImageSettings settings = GetSettings();

			PerformAlterImage(settings);
		}
		#endregion

		#region Common methods

		private static AlterImageSettings GetSettings()
		{
			AlterImageSettings settings = new AlterImageSettings();
			settings.ImageData = GetParamValue(Param_Image, null);
			settings.ImageXPath = GetParamValue(Param_ImageXPath, null);
			settings.ImageDataSource = GetParamValue(Param_ImageDataSource, null);

			// int.MinValue marks a parameter that was not given, and the lines below map it to
			// null so later code can test HasValue; for example, no /width gives MinValue, so
			// Width becomes null and DetermineDimensions keeps or derives the width from the
			// original image.
			int width = GetIntParamValue(Param_Width, int.MinValue, false, true);
			int height = GetIntParamValue(Param_Height, int.MinValue, false, true);
			int quality = GetIntParamValue(Param_Quality, int.MinValue, false, true);

			settings.Width = width == int.MinValue ? null : (int?) width;

			settings.Height = height == int.MinValue ? null : (int?) height;

			settings.Quality = quality == int.MinValue ? null : (int?) quality;

			settings.MaintainProportions = GetBoolParamValue(Param_MaintainProportions, false);
			settings.Format = GetParamValue(Param_Format, null);

			return settings;
		}

		private static void PerformAlterImage(AlterImageSettings settings)
		{
			// Validation runs before any decoding, so conflicting or out-of-range parameters fail
			// before an image is read or a node is changed.
			VerifyAlterImageSettings(settings);

			// A non-null ImageData selects single-image mode, where the result is the new base64
			// string; otherwise the XPath mode writes into the nodes and the result is how many
			// were altered.
			if (settings.ImageData != null)
			{
				ImageFormat format;
				Image image = GetImage(settings.ImageData, out format);
				string result = AlterImageInternal(settings, image, format);
				SetResult(result);
			}
			else
			{
				XPathNavigator node = GetDataSource(settings.ImageDataSource);
				XPathNodeIterator nodes = GetValidNodeSet(node, settings.ImageXPath, NODE_NOT_FOUND);

				int count = 0;
				ImageFormat format;
				Image image;
				string newData;
				// Each node with a non-empty value is replaced in place by its re-encoded base64,
				// while empty nodes are skipped and not counted.
				foreach (XPathNavigator imageNode in nodes)
				{
					if (!string.IsNullOrEmpty(imageNode.Value))
					{
						image = GetImage(imageNode.Value, out format);
						newData = AlterImageInternal(settings, image, format);

						imageNode.SetValue(newData);
						++count;
					}
				}

				// The count is stored before the check, so when no node was altered the result is
				// "0" and the exception that follows also skips SetSuccess.
				SetResult(count.ToString());
				if (count == 0)
				{
					throw new RulesLibraryException("Warning: No images were found at the specified XPath.");
				}
			}

			SetSuccess(SuccessValue.True);
		}

		/// <summary>
		/// The method takes ownership of image and disposes it in the finally block whether
		/// encoding succeeds or fails, so callers must not use it afterwards. Any exception,
		/// including an unknown /format from GetFormat or a missing codec, is rethrown as a general
		/// rule error that carries the original as its inner exception.
		/// </summary>
		private static string AlterImageInternal(AlterImageSettings settings, Image image, ImageFormat originalFormat)
		{
			try
			{
				Size size = DetermineDimensions(settings, image);
				using (Bitmap bitmap = new Bitmap(size.Width, size.Height))
				{
					ImageFormat format = GetFormat(settings.Format, originalFormat);
					// Without /quality the encoder receives 100, the top of the range
					// VerifyAlterImageSettings accepts.
					int quality = settings.Quality ?? 100;

					using (Graphics graphics = Graphics.FromImage(bitmap))
					{
						// The whole source image is scaled into the new bitmap, so the output
						// always has exactly the computed size, even when that changes its
						// proportions.
						graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						graphics.DrawImage(image, 0, 0, size.Width, size.Height);
					}

					return ImageToBytes(bitmap, format, quality);
				}
			}
			catch (Exception e)
			{
				throw new RulesLibraryException("An error occurred executing the rule.", e);
			}
			finally
			{
				image.Dispose();
			}
		}

		private static ImageFormat GetFormat(string formatString, ImageFormat originalFormat)
		{
			// Without /format the output keeps the format that GetFormatFromBase64 detected from
			// the input.
			if (string.IsNullOrEmpty(formatString))
			{
				return originalFormat;
			}

			// Matching ignores case, so "JPG" and "jpeg" both give Jpeg.
			switch (formatString.ToLowerInvariant())
			{
				case "jpg":
				case "jpeg":
					return ImageFormat.Jpeg;
				case "gif":
					return ImageFormat.Gif;
				case "png":
					return ImageFormat.Png;
				case "bmp":
					return ImageFormat.Bmp;
				case "tif":
				case "tiff":
					return ImageFormat.Tiff;
				default:
					throw new RulesLibraryException(INVALID_FORMAT + formatString);
			}
		}


		private static string ImageToBytes(Image image, ImageFormat format, int quality)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				// Only the quality setting is passed, and the chosen codec decides whether it has
				// any effect.
				ImageCodecInfo info = GetCodec(format);
				EncoderParameters parameters = new EncoderParameters(1);
				EncoderParameter parameter = new EncoderParameter(Encoder.Quality, (long) quality);
				parameters.Param[0] = parameter;
				image.Save(memoryStream, info, parameters);

				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}
		private static ImageCodecInfo GetCodec(ImageFormat imageFormat)
		{
			ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
			foreach (ImageCodecInfo imageEncoder in imageEncoders)
			{
				// Encoders are matched by comparing their FormatID with the format's Guid.
				if (imageEncoder.FormatID == imageFormat.Guid)
				{
					return imageEncoder;
				}
			}

			throw new RulesLibraryException(FORMAT_NOT_FOUND);
		}
		private static Size DetermineDimensions(AlterImageSettings settings, Image image)
		{
			int width;
			int height;

			// When both dimensions are given they are used as they are, because
			// VerifyAlterImageSettings has already rejected this case combined with
			// /maintainproportions=true.
			if (settings.Height.HasValue && settings.Width.HasValue)
			{
				width = settings.Width.Value;
				height = settings.Height.Value;
			}
			else if (settings.Height.HasValue)
			{
				width = DetermineDimension(settings.Height.Value, image.Height, image.Width, settings.MaintainProportions);
				height = settings.Height.Value;
			}
			else if (settings.Width.HasValue)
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
		/// Computes the dimension that was not given. For example, a 400-wide, 200-high image with
		/// /height=100 and proportions kept gives 400*100/200 = 200, and a fractional result such
		/// as 166.5 is truncated to 166. Without proportions the other dimension keeps its original
		/// value of 400.
		/// </summary>
		private static int DetermineDimension(int newDimension, int originalDimension, int originalOtherDimension, bool maintainProportions)
		{
			if (maintainProportions)
			{
				return (int) (1.0*originalOtherDimension*newDimension/originalDimension);
			}

			return originalOtherDimension;
		}

		private static Image GetImage(string imageBase64, out ImageFormat format)
		{
			try
			{
				// Any failure here, whether bad base64 or image data that cannot be decoded,
				// becomes INVALID_DATA with the whole input string appended.
				byte[] imageData = Convert.FromBase64String(imageBase64);
				Image image = Image.FromStream(new MemoryStream(imageData));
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
			// The first four base64 characters are compared with the signature constants. Shorter
			// input or no match falls back to Bmp, which then sets the output format when /format
			// is absent.
			if (imageBase64.Length >= 4)
			{
				string signature = imageBase64.Substring(0, 4);
				switch(signature)
				{
					case BASE64_SIGNATURE_GIF:
						return ImageFormat.Gif;
					case BASE64_SIGNATURE_JPG:
						return ImageFormat.Jpeg;
					case BASE64_SIGNATURE_PNG:
						return ImageFormat.Png;
					case BASE64_SIGNATURE_TIF:
						return ImageFormat.Tiff;
				}
			}

			return ImageFormat.Bmp;
		}
		/// <summary>
		/// Checks run in a fixed order: proportions with both dimensions, then positive dimensions,
		/// then conflicting or missing image sources, and finally quality in the range 1 to 100.
		/// </summary>
		private static void VerifyAlterImageSettings(AlterImageSettings settings)
		{
			if (settings.Height.HasValue && settings.Width.HasValue && settings.MaintainProportions)
			{
				throw new RulesLibraryException(IMAGE_DIMENSION_CONFLICT);
			}
			if ((settings.Height.HasValue && settings.Height <= 0) || (settings.Width.HasValue && settings.Width <= 0))
			{
				throw new RulesLibraryException(INVALID_DIMENSION);
			}
			// When /image is present, neither /imagexpath nor /imageds may be given, and /imageds
			// alone without either image parameter still fails the next check.
			if (settings.ImageData != null)
			{
				if (settings.ImageXPath != null || settings.ImageDataSource != null)
				{
					throw new RulesLibraryException(IMAGE_PARAM_CONFLICT);
				}
			}
			if (settings.ImageData == null && settings.ImageXPath == null)
			{
				throw new RulesLibraryException(IMAGE_PARAM_MISSING + "\r\n\r\n" + USAGE);
			}
			if (settings.Quality.HasValue && (settings.Quality <= 0 || settings.Quality > 100))
			{
				throw new RulesLibraryException(INVALID_QUALITY);
			}
		}
		#endregion
	}
}
