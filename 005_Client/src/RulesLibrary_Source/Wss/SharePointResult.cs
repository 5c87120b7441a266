/*
 * Turns each s:Result element in a SOAP response into an error code and error text, treating a
 * missing code as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml;

namespace Norrevik.Tools.RulesLibrary
{
    class SharePointResult
    {
        private static XmlNamespaceManager Manager = SharePointCommon.GetSoapManager();
        internal const string SuccessCode = "0x00000000";

        internal string ErrorCode { get; private set; }
        internal string ErrorText { get; private set; }

        internal static IEnumerable<SharePointResult> GetResults(XPathNavigator nav)
        {
            // The query is deferred, so results are parsed again each time the sequence is
            // enumerated.
            return nav.Select("//s:Result", Manager).OfType<XPathNavigator>()
                .Select(n => GetResult(n));
        }

        private static SharePointResult GetResult(XPathNavigator n)
        {
            // With no ErrorCode element, these defaults give SuccessCode and empty text.
            string ErrorCode = SuccessCode;
            string ErrorText = "";

            XPathNavigator nErrorCode = n.SelectSingleNode("s:ErrorCode", Manager);

            if (nErrorCode != null)
            {
                ErrorCode = nErrorCode.Value.Trim();

                // The code is trimmed and compared ignoring case, so " 0X00000000 " counts as
                // success. ErrorText is read only for other codes.
                if (!ErrorCode.Equals(SharePointResult.SuccessCode, StringComparison.InvariantCultureIgnoreCase))
                {
                    XPathNavigator nErrorText = n.SelectSingleNode("s:ErrorText", Manager);

                    if (nErrorText != null)
                    {
                        ErrorText = nErrorText.Value.Trim();
                    }
                }
            }

            return new SharePointResult()
            {
                ErrorCode = ErrorCode,
                ErrorText = ErrorText
            };
        }
    }
}
