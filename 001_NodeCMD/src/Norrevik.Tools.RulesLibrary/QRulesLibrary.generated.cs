using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik;

namespace Norrevik.Tools.RulesLibrary {
    public abstract class Command : Commands {
    }
    internal class GetConnectionUrl : CommandStarter {

        protected override IEnumerable<QRulesParameter> RequiredParameters {
            get {
                return new QRulesParameterSet(){
                    {PARAM_DSNAME, "Name of the data connection."},
                };
            }
        }
        protected override ICommandResult Execute() {
            var conn = GetDataConnection(GetParamValue(PARAM_DSNAME));
            var url = GetUrl(conn);
            return CommandResult.Succeeded.WithResult(url);
        }
        
        private const string UNKNOWNCONNECTIONTYPE_1 = "{0} is not supported for this connection type";

        private string GetUrl(DataConnection conn) {
            {
                var theDataConnection = conn as WebServiceConnection;
                if ((object)theDataConnection != null) {
                    return theDataConnection.ServiceUrl.ToString();
                }
            }
            {
                var theDataConnection = conn as FileSubmitConnection;
                if ((object)theDataConnection != null) {
                    return theDataConnection.FolderUrl;
                }
            }
            {
                var theDataConnection = conn as FileQueryConnection;
                if ((object)theDataConnection != null) {
                    return theDataConnection.FileLocation;
                }
            }
            {
                var theDataConnection = conn as SharepointListQueryConnection;
                if ((object)theDataConnection != null) {
                    return theDataConnection.SiteUrl.ToString();
                }
            }
            {
                var theDataConnection = conn as SharePointListRWQueryConnection;
                if ((object)theDataConnection != null) {
                    return theDataConnection.SiteUrl.ToString();
                }
            }

            throw new RulesLibraryException(UNKNOWNCONNECTIONTYPE_1, CommandName);
        }
    }

    internal class LookupDns : CommandStarter {

        private static readonly string USAGE_TYPE = String.Format("The type of lookup to perform. Should be one of: {0}, {1}, {2}, {3}. Defaults to {4} if unspecified.", TYPE_GET_HOST_ENTRY, TYPE_GET_HOST_BY_IP, TYPE_GET_HOST_ADDRESSES, TYPE_GET_LOCAL_HOST, TYPE_GET_HOST_ENTRY);
        private static readonly string USAGE_VALUE = String.Format("The value (hostname or IP address) to look up. Required for all lookup types except GetLocalHostName.", TYPE_GET_LOCAL_HOST);

        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameterSet(){
                    {PARAM_TYPE, USAGE_TYPE},
                    {PARAM_VALUE, USAGE_VALUE},
                };
            }
        }
        protected override ICommandResult Execute() {
            var type = GetParamValue(PARAM_TYPE, TYPE_DEFAULT_TYPE);
            var value = GetParamValue(PARAM_VALUE);
            return TryFunction(() => PerformLookup(type, value), ERROR_MESSAGE);
        }
        
        private const string ERROR_MESSAGE = "An error occurred performing the DNS lookup:";
        private const string TYPE_GET_HOST_ADDRESSES = "GetHostIpAddresses";
        private const string TYPE_GET_HOST_BY_IP = "GetHostByIpAddress";
        private const string TYPE_GET_HOST_ENTRY = "GetHostEntry";
        private const string TYPE_GET_LOCAL_HOST = "GetLocalHostName";
        private const string TYPE_DEFAULT_TYPE = TYPE_GET_HOST_ENTRY;

        private CommandResult PerformLookup(string type, string value) {
            ValidateInputs(type, value);

            XPathNavigator lookupSection = GetAndClearLookupSection();
            PerformLookup(type, value, lookupSection);

            return new CommandResult { Success = SuccessValue.True };

        }

        private void ValidateInputs(string type, string value) {
            if (string.IsNullOrEmpty(value) && !type.Equals(TYPE_GET_LOCAL_HOST, StringComparison.InvariantCultureIgnoreCase)) {
                throw new RulesLibraryException("/{0} must be specified if /{1} is {2}{3}{3}{4}", PARAM_VALUE, PARAM_TYPE, type, Environment.NewLine, UsageText);
            }
        }

        private XPathNavigator GetAndClearLookupSection() {
            XPathNavigator lookupSection = GetDnsLookupGroup();
            SetNodeValue(lookupSection, "HostName", "");
            DeleteNodes(lookupSection, "(IPAddresses | Aliases)/*");
            return lookupSection;
        }

        private static void PerformLookup(string type, string value, XPathNavigator lookupSection) {
            if (type.EqualsIgnoreCase(TYPE_GET_HOST_ADDRESSES)) {
                SetAddresses(Dns.GetHostAddresses(value), lookupSection);
            } else if (type.EqualsIgnoreCase(TYPE_GET_HOST_BY_IP) || type.EqualsIgnoreCase(TYPE_GET_HOST_ENTRY)) {
                PerformEntryLookup(value, Dns.GetHostEntry, lookupSection);
            } else if (type.EqualsIgnoreCase(TYPE_GET_LOCAL_HOST)) {
                SetHostName(Dns.GetHostName(), lookupSection);
            } else {
                throw new RulesLibraryException("Unknown DNS lookup type: {0}. Allowed values are {1}, {2}, {3}, and {4}", type, TYPE_GET_HOST_ENTRY, TYPE_GET_HOST_BY_IP, TYPE_GET_HOST_ADDRESSES, TYPE_GET_LOCAL_HOST);
            }
        }

        private static void PerformEntryLookup(string value, Func<string, IPHostEntry> lookupAction, XPathNavigator lookupSection) {
            IPHostEntry entry = lookupAction(value);
            SetHostName(entry.HostName, lookupSection);
            SetAddresses(entry.AddressList, lookupSection);
            SetAliases(entry.Aliases, lookupSection);
        }

        private static void SetAliases(string[] aliases, XPathNavigator lookupSection) {
            WriteValueList(aliases, a => a, lookupSection, "Aliases", "Alias");
        }

        private static void SetHostName(string localName, XPathNavigator lookupSection) {
            SetNodeValue(lookupSection, "HostName", localName);
        }

        private static void SetAddresses(IPAddress[] addresses, XPathNavigator lookupSection) {
            WriteValueList(addresses, a => a.ToString(), lookupSection, "IPAddresses", "IPAddress");
        }

        private static void WriteValueList<T>(IEnumerable<T> items, Func<T, string> selector, XPathNavigator startNode, string pathToGroup, string elementName) {
            using (XmlWriter writer = startNode.SelectSingleNode(pathToGroup).AppendChild()) {
                foreach (string str in items.Select(selector)) {
                    writer.WriteElementString(elementName, str);
                }
            }
        }
    }

    internal class ConvertTimeZone : CommandStarter {

        protected override IEnumerable<QRulesParameter> RequiredParameters {
            get {
                return new QRulesParameterSet(){
                    {PARAM_DATETIME, "The date time to convert"},
                    {PARAM_TZ2, "The desired time zone to convert the date time to"},
                };
            }
        }
        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameterSet(){
                    {PARAM_TZ1, "The current time zone for the date time - defaults to local (or server if a browser form)"},
                    {PARAM_FORMAT, "An optional format for the result - can be standard or custom date time format string"},
                };
            }
        }
        protected override ICommandResult Execute() {
            var sourceId = GetParamValue(PARAM_TZ1, TimeZoneInfo.Local.Id);
            var destId = GetParamValue(PARAM_TZ2);
            var dateString = GetParamValue(PARAM_DATETIME);
            var format = GetParamValue(PARAM_FORMAT, "g");

            try {
                DateTime date = DateTime.Parse(dateString);
                return new CommandResult {
                    Result = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(date, sourceId, destId).ToString(format),
                    Success = SuccessValue.True
                };
            } catch (FormatException) {
                return new CommandResult { Result = string.Empty, Success = SuccessValue.False, Error = ERROR_INVAILD_DATE };
            } catch (TimeZoneNotFoundException) {
                return new CommandResult { Result = string.Empty, Success = SuccessValue.False, Error = ERROR_INVALID_TIME_ZONE };
            } catch (InvalidTimeZoneException) {
                return new CommandResult { Result = string.Empty, Success = SuccessValue.False, Error = ERROR_INVALID_TIME_ZONE };
            } catch (Exception) {
                return new CommandResult { Result = string.Empty, Success = SuccessValue.False, Error = ERROR_CONVERTING };
            }
        }
        
        private const string PARAM_DATETIME = "datetime";
        private const string PARAM_TZ1 = "tzsource";
        private const string PARAM_TZ2 = "tzresult";
        private const string ERROR_INVALID_TIME_ZONE = "An error occurred trying to get information for a time zone.";
        private const string ERROR_CONVERTING = "An error occurred trying to convert the date time to the desired time zone.";
        private const string ERROR_INVAILD_DATE = "An error occurred trying to convert the date time string to a date time.";
    }

    internal class GetTimeZone : CommandStarter {

        protected override ICommandResult Execute() {
            return TryFunction(() => new CommandResult { Result = TimeZoneInfo.Local.Id, Success = SuccessValue.True }, ERROR);
        }
        
        private const string ERROR = "An error occurred trying to get the time zone.";
    }

#if !COMPILE_BROWSER_CODE // the Browser2013 edition builds the 004 copies of AlterImage and EncodeBase64
    internal class AlterImage : Commands {

        internal override void Run() {
            ValidateParameters(PrefixParams(new string[0],
                                    Param_Image,
                                    Param_ImageXPath,
                                    Param_ImageDataSource,
                                    Param_Width,
                                    Param_Height,
                                    Param_MaintainProportions,
                                    Param_Quality,
                                    Param_Format),
                                    USAGE);
            PerformAlterImage(GetSettings());
        }
        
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

        private static AlterImageSettings GetSettings() {
            AlterImageSettings settings = default(AlterImageSettings);
            settings.ImageData = GetParamValue(Param_Image);
            settings.ImageXPath = GetParamValue(Param_ImageXPath);
            settings.ImageDataSource = GetParamValue(Param_ImageDataSource);
            var w = GetIntParamValue(Param_Width, int.MinValue, false, true);
            var h = GetIntParamValue(Param_Height, int.MinValue, false, true);
            var q = GetIntParamValue(Param_Quality, int.MinValue, false, true);
            settings.Width = (w != int.MinValue) ? w : (int?)null;
            settings.Height = (h != int.MinValue) ? h : (int?)null;
            settings.Quality = (q != int.MinValue) ? q : (int?)null;
            settings.MaintainProportions = GetBoolParamValue(Param_MaintainProportions);
            settings.Format = GetParamValue(Param_Format);
            return settings;
        }

        private static void PerformAlterImage(AlterImageSettings settings) {

            VerifyAlterImageSettings(settings);

            if (settings.ImageData != null) {
                ImageFormat format;
                using (var image = GetImage(settings.ImageData, out format)) {
                    SetResult(AlterImageInternal(settings, image, format));
                }
            } else {
                var items = GetValidNodeSet(GetDataSource(settings.ImageDataSource), settings.ImageXPath, NODE_NOT_FOUND);
                var count = 0;
                foreach (XPathNavigator item in items) {
                    if (!string.IsNullOrEmpty(item.Value)) {
                        ImageFormat format;
                        string newVal;
                        using (var image = GetImage(item.Value, out format)) {
                            newVal = AlterImageInternal(settings, image, format);
                        }
                        item.SetValue(newVal);
                        count++;
                    }
                }
                SetResult(count.ToString());
                if (count == 0) {
                    throw new RulesLibraryException("Warning: No images were found at the specified XPath.");
                }
            }

            SetSuccess(SuccessValue.True);
        }

        private static string AlterImageInternal(AlterImageSettings settings, Image image, ImageFormat originalFormat) {
            try {
                var size = DetermineDimensions(settings, image);
                using (var destBitmap = new Bitmap(size.Width, size.Height)) {
                    var format = GetFormat(settings.Format, originalFormat);
                    var quality = settings.Quality ?? 100;
                    using (Graphics graphics = Graphics.FromImage(destBitmap)) {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(image, 0, 0, size.Width, size.Height);
                    }
                    return ImageToBytes(destBitmap, format, quality);
                }
            } catch (Exception ex) {
                throw new RulesLibraryException("An error occurred executing the rule.", ex);
            }
        }

        private static ImageFormat GetFormat(string formatString, ImageFormat originalFormat) {
            if (string.IsNullOrEmpty(formatString)) {
                return originalFormat;
            }
            switch (formatString.ToLowerInvariant()) {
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

        private static string ImageToBytes(Image image, ImageFormat format, int quality) {
            using (var memStream = new MemoryStream()) {
                var codec = GetCodec(format);
                var encoderParams = new EncoderParameters(1);
                var qualityEncoder = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                encoderParams.Param[0] = qualityEncoder;
                image.Save(memStream, codec, encoderParams);
                return Convert.ToBase64String(memStream.ToArray());
            }
        }

        private static ImageCodecInfo GetCodec(ImageFormat imageFormat) {
            ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo info in imageEncoders) {
                if (info.FormatID == imageFormat.Guid) {
                    return info;
                }
            }

            throw new RulesLibraryException(FORMAT_NOT_FOUND);
        }

        private static Size DetermineDimensions(AlterImageSettings settings, Image image) {
            int width, height;
            if (settings.Height.HasValue && settings.Width.HasValue) {
                width = settings.Width.Value;
                height = settings.Height.Value;
            } else if (settings.Height.HasValue) {
                width = DetermineDimension(settings.Height.Value, image.Height, image.Width, settings.MaintainProportions);
                height = settings.Height.Value;
            } else if (settings.Width.HasValue) {
                width = settings.Width.Value;
                height = DetermineDimension(settings.Width.Value, image.Width, image.Height, settings.MaintainProportions);
            } else {
                width = image.Width;
                height = image.Height;
            }
            return new Size(width, height);
        }

        private static int DetermineDimension(int newDimension, int originalDimension, int originalOtherDimension, bool maintainProportions) {
            return maintainProportions ? (int)(((double)originalOtherDimension * (double)newDimension) / originalDimension) : originalOtherDimension;
        }

        private static Image GetImage(string imageBase64, out ImageFormat format) {
            try {
                var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(imageBase64)));
                format = GetFormatFromBase64(imageBase64);
                return image;
            } catch (Exception) {
                throw new RulesLibraryException(INVALID_DATA + imageBase64);
            }
        }

        private static ImageFormat GetFormatFromBase64(string imageBase64) {
            if (imageBase64.Length >= 4) {
                var signature = imageBase64.Substring(0, 4);
                switch (signature) {
                    case BASE64_SIGNATURE_GIF: return ImageFormat.Gif;
                    case BASE64_SIGNATURE_JPG: return ImageFormat.Jpeg;
                    case BASE64_SIGNATURE_PNG: return ImageFormat.Png;
                    case BASE64_SIGNATURE_TIF: return ImageFormat.Tiff;
                }
            }
            return ImageFormat.Bmp;
        }

        private static void VerifyAlterImageSettings(AlterImageSettings settings) {
            if (settings.Height.HasValue && settings.Width.HasValue && settings.MaintainProportions) {
                throw new RulesLibraryException(IMAGE_DIMENSION_CONFLICT);
            } else if ((settings.Height.HasValue && settings.Height <= 0) || (settings.Width.HasValue && settings.Width <= 0)) {
                throw new RulesLibraryException(INVALID_DIMENSION);
            } else if (settings.ImageData != null && (settings.ImageXPath != null || settings.ImageDataSource != null)) {
                throw new RulesLibraryException(IMAGE_PARAM_CONFLICT);
            } else if (settings.ImageData == null && settings.ImageXPath == null) {
                throw new RulesLibraryException(IMAGE_PARAM_MISSING + Environment.NewLine + Environment.NewLine + USAGE);
            } else if (settings.Quality.HasValue && (settings.Quality <= 0 || settings.Quality > 100)) {
                throw new RulesLibraryException(INVALID_QUALITY);
            }
        }
    }

    internal class EncodeBase64 : CommandStarter {

        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameter[]{
                    PARAM_ASXML,
                    PARAM_DSNAME,
                    PARAM_PATH,
                    PARAM_FILENAME,
                    PARAM_EXCLUDESOURCEROOT,
                };
            }
        }
        protected override string UsageText {
            get {
                return @"Usage is:

EncodeBase64
	[/dsname=Name of the data source with data to convert into Base64 (default is main data source)]
	[/path=Path of the data to convert into Base64 (default is the root node)]
	[/asxml=(Boolean) true to convert the raw XML value to Base64, false to convert the text value (true by default)]
	[/filename=Filename to use for the converted data (default is file.xml or file.txt)]
	[/excludesourceroot(Boolean) true to exclude the outer node of the source data from the converted value (false by default)]";
            }
        }
        protected override ICommandResult Execute() {
            var asXml = GetBoolParamValue(PARAM_ASXML, true);
            var excludeRoot = GetBoolParamValue(PARAM_EXCLUDESOURCEROOT, false);
            var sourceName = GetParamValue(PARAM_DSNAME);
            var path = GetParamValue(PARAM_PATH, "/");
            var fileName = GetParamValue(PARAM_FILENAME, "file." + (asXml ? "xml" : "txt"));
            var sourceNode = GetValidNode(GetDataSource(sourceName), path, ERROR_FAILED_TO_SELECT_SOURCE);
            var toEncode = asXml ? GetXmlString(sourceNode, excludeRoot) : sourceNode.Value;
            var fileString = EncodeAttachment(fileName, toEncode);

            return new CommandResult { Result = fileString, Success = SuccessValue.True };
        }

        internal static string EncodeAttachment(string fileName, string toEncode) {
            var asBytes = TryFunction(() => Encoding.UTF8.GetBytes(toEncode), Error_Unicode_Encode);
            return TryFunction(() => Base64.GetBase64Attachment(asBytes, fileName), Error_Base64_Encode);
        }
        
        private const string Error_Unicode_Encode = "An error occurred encoding the data to unicode.";
        private const string Error_Base64_Encode = "An error occurred converting the data to Base64.";
    }
#endif
}
