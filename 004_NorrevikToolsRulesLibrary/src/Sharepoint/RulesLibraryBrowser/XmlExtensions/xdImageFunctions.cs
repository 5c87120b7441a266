/*
 * Turns base64 image data held in an XML node into a URL that an image element can use. The
 * factory methods choose the mode. Base64Inline returns a data: URI, and Email decodes the bytes
 * into a GUID-named file under TempFolder and returns a cid: reference. Email mode therefore needs
 * TempFolder, which only CreateMailImageHandler sets. Files records the name of each file written.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.IO;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdImageFunctions
    {
        internal const string xdImageNs = "http://schemas.microsoft.com/office/infopath/2003/xslt/xImage";
        private string TempFolder;
        private Mode MyMode;

        internal static xdImageFunctions CreateMailImageHandler(string tempFolder)
        {
            return new xdImageFunctions() { TempFolder = tempFolder, MyMode = Mode.Email };
        }

        internal static xdImageFunctions CreateBase64InlineHandler()
        {
            return new xdImageFunctions() { MyMode = Mode.Base64Inline };
        }

        /// <summary>
        /// Keys are generated file names; every value stays null.
        /// </summary>
        internal Dictionary<string, FileInfo> Files = new Dictionary<string, FileInfo>();

        public string getImageUrl(XPathNavigator node)
        {
            string result = "";

            if (node != null)
            {

                string val = node.Value;

                // Values of four or fewer non-blank characters give an empty URL, which keeps
                // GetExtension's four-character Substring in range.
                if (val.Trim().Length > 4)
                {
                    if (MyMode == Mode.Email)
                    {
                        result = GetEmailUrl(val);
                    }
                    else if (MyMode == Mode.Base64Inline)
                    {
                        result = GetBase64InlineUrl(val);
                    }
                }
            }

            return result;
        }

        private static string GetBase64InlineUrl(string value)
        {
            string extention = GetExtension(value);

            // For example, a value starting "iVBO" gives "data:image/png;base64," followed by the
            // unchanged value.
            return "data:image/" + extention + ";base64," + value;
        }

        private string GetEmailUrl(string value)
        {
            // A fresh GUID name keeps each written file, and each Files key, distinct.
            string filename = Guid.NewGuid().ToString();
            string extention = GetExtension(value);
            filename += "." + extention;

            // Convert.FromBase64String throws FormatException on text that is not valid base64,
            // before any file is written.
            byte[] converted = Convert.FromBase64String(value);

            string fullpath = Path.Combine(TempFolder, filename);
            File.WriteAllBytes(fullpath, converted);

            Files.Add(filename, null);
            var result = "cid:" + filename;
            return result;
        }

        /// <summary>
        /// Maps the first four characters to an extension: "/9j/" to jpg, "R0lG" to gif, "iVBO" to
        /// png, and anything else to bmp.
        /// </summary>
        private static string GetExtension(string value)
        {
            string extention;
            switch (value.Substring(0, 4))
            {
                case "/9j/":
                    extention = "jpg";
                    break;
                case "R0lG":
                    extention = "gif";
                    break;
                case "iVBO":
                    extention = "png";
                    break;
                default:
                    extention = "bmp";
                    break;
            }
            return extention;
        }

        internal enum Mode
        {
            Base64Inline,
            Email
        }
    }
}
