/*
 * Browser-form versions of the rules commands, held in one part of a partial class. Each public
 * command follows the same order: check its parameters with ValidateParameters, read them with
 * GetParamValue, act on a form data source, a data connection or SharePoint, then report through
 * SetResult, SetSuccess and SetError, or throw RulesLibraryException. The commands cover saving
 * attachments to SharePoint, running data connections, listing and copying node values,
 * encryption, processing instructions, dates and random numbers. Encrypt and Decrypt share the
 * same prefixes and key derivation, so one reverses the other. Commands the browser cannot support
 * throw as soon as they are called.
 */
using System;
using System.Web;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.IO;
using System.Text;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Net.Mail;
using System.Security.Cryptography;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
		#region Save File To Sharepoint
		/// <summary>
		/// Decodes a base64 attachment and writes its bytes to SharePoint. On entry fileUrl holds
		/// the target folder; on return it holds the full file URL, even when the save is refused.
		/// Returns false and sets a result message when the save is refused, and true once the file
		/// is written.
		/// </summary>
		public static bool SaveFileToSharepoint_Browser(ref string base64Value, ref string fileUrl, XPathNavigator fileNode, string requestedFileName, string fileNameXPath, string overwriteExisting, bool preserveName)
        {
            string fileName;
            string fileExt;
            int fileLength;
            byte[] fileData;
			string targetFolder = fileUrl;

			// Splits the attachment into its name, extension, length and raw bytes; only fileName
			// and fileData are used below.
			GetBase64Values(base64Value, out fileName, out fileExt, out fileLength, out fileData);
			// GenerateFileName picks the final name from the requested name, a name read through
			// fileNameXPath, or the attachment's own name.
			fileName = GenerateFileName(requestedFileName, fileNameXPath, fileName, fileExt, fileNode, preserveName);

			// The folder and name are joined as they are, so the folder must already end with a
			// slash, e.g. ".../Docs/" + "a.pdf" gives ".../Docs/a.pdf".
			fileUrl = targetFolder + fileName;

			// Despite its name, this flag blocks writing. It is true only when a name was supplied
			// (directly or by XPath) and overwriteExisting is "no". Then an existing file stops
			// the save; otherwise an existing file is replaced.
			bool overwrite = ((!String.IsNullOrEmpty(requestedFileName) || !String.IsNullOrEmpty(fileNameXPath))) && overwriteExisting.Equals("no", StringComparison.InvariantCultureIgnoreCase);
            using(SPSite site = new SPSite(fileUrl))
            {
	            // Both the site and the web allow unsafe updates, so the write can run from a
	            // GET-style form request without a form digest.
	            site.AllowUnsafeUpdates = true;
	            using(SPWeb web = site.OpenWeb())
	            {
		            web.AllowUnsafeUpdates = true;
		            object fileObject = null;
		            try
		            {
		            	fileObject = web.GetFile(fileUrl);
		            }
		            catch (System.IO.FileNotFoundException)
		            {
		            	fileObject = web.GetFile(fileUrl); // run again to get the file anyway
		            }
		            
		            // GetFile returns an SPFile-typed object here; anything else is treated as a
		            // folder and refused.
		            if (fileObject is SPFile)
		            {
		                SPFile file = fileObject as SPFile;
		                // file.Exists is checked only when the flag is set, so by default an
		                // existing file is simply overwritten.
		                if(overwrite && file.Exists)
		                {
		                    SetResult("File already exists and overwrite is set to no.");
		                    return false;
		                }
		                // SaveBinary replaces the file content, and Update then commits the item.
		                file.SaveBinary(fileData);
		                file.Update();
		            }
		            else
		            {
		                    // this library does not do folders
		                    SetResult(SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER);
		                    return false;
		            }
				}
            }
            return true;
        }
	
		/// <summary>
		/// Returns true only when the URL resolves to a file; a folder or any other object gives
		/// false.
		/// </summary>
		private static bool CheckForExisting_Browser(SPWeb web, string url)
		{
			object fileObject = web.GetFileOrFolderObject(url);
			if (fileObject is SPFile)
			{
				return true;
			}
			return false;
		}
        
        /// <summary>
        /// Opens the site at the full file URL and writes the bytes straight into the file at that
        /// URL; the result is always true when no exception is thrown.
        /// </summary>
        private static bool SaveWithObjectModel(string url, byte[] fileData, bool overwrite)
        {
            
                string folder;
                Uri fileLocationUri = new Uri(url);
                string[] urlArray = fileLocationUri.Segments;
                folder = urlArray[urlArray.Length - 2];

                using (SPSite site = new SPSite(url))
                {
                    site.AllowUnsafeUpdates = true;
                        using (SPWeb web = site.OpenWeb())
                        {
                            web.AllowUnsafeUpdates = true;
                            SPFile file = web.GetFile(url);
                            file.SaveBinary(fileData);
                            file.Update();
                        }
                }
                return true;
        }
		#endregion

		#region Set Focus
        /// <summary>
        /// Always throws, because the browser form host has no focus control.
        /// </summary>
        private static void SetFocus()
        {
            throw new RulesLibraryException("SetFocus is not available for browser forms.");
        }
		#endregion

		#region Print
        /// <summary>
        /// Always throws, because browser forms cannot print from rules.
        /// </summary>
        private static void Print()
        {
            throw new RulesLibraryException("Print is not available for browser forms.");

        }
		#endregion

		#region Query Data
        /// <summary>
        /// Entry point for running a named data connection, with an optional timeout and URL
        /// override.
        /// </summary>
        public static void QueryData()
        {
            string[] validParams = { PARAM_DSNAME, "?timeout", "?url", "?ssappid" };
            ValidateParameters(validParams, QUERYDATA_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string url = GetParamValue(PARAM_URL, null);
            // Timeout defaults to 30. A non-numeric value throws here, before the private
            // overload's exception wrapping.
            int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));

            // Fails early if the form has no connection by that name.
            VerifyDataConnectionExists(dsName);

            QueryData(dsName, url, timeout);
        }
		
		/// <summary>
		/// Builds a SoapFault from a web error. The exception message (plus any inner message) is
		/// the fallback text, and the fields found in the error node override it.
		/// </summary>
		private static SoapFault GetSoapFault(WebException wex, XPathNavigator error)
        {
            SoapFault sp = new SoapFault();
            sp.faultstring = wex.Message;

            if (wex.InnerException != null)
            {
                sp.faultstring += " \r\n" + wex.InnerException.Message;
            }

            // Now look to see whether it's a soap fault:
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(error.NameTable);
            // The SOAP 1.1 envelope namespace is bound to "soap" so the Fault path below can match
            // the namespaced element.
            nsMgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");

            XPathNavigator faultCodeNode = error.SelectSingleNode("./soap:Fault/faultcode", nsMgr);
            XPathNavigator faultStringNode = error.SelectSingleNode("./soap:Fault/faultstring", nsMgr);
            XPathNavigator detailNode = error.SelectSingleNode("./soap:Fault/detail", nsMgr);

            if (faultCodeNode != null)
            {
                sp.faultcode = faultCodeNode.Value;
            }

            if (faultStringNode != null)
            {
                // A SOAP faultstring replaces the exception text rather than being added to it.
                sp.faultstring = faultStringNode.Value;
            }

            if (detailNode != null)
            {
                XmlDocument domDetail = new XmlDocument();
                // The detail children are copied under a fresh <detail/> root so the fault holds
                // its own document, separate from the error node.
                domDetail.LoadXml("<detail/>");
                domDetail.DocumentElement.InnerXml = detailNode.InnerXml;
                sp.detailXml = domDetail;
            }
            return sp;
        }

        /// <summary>
        /// Runs the connection according to its concrete type, applying the timeout and URL
        /// override where that type supports them. All failures come out as RulesLibraryException.
        /// </summary>
        private static void QueryData(string dsName, string url, int timeout)
        {
            try
            {
                // Get empty string version
                if (url is string && url.Trim().Length == 0)
                {
                    // A blank URL counts as no override, so the connection keeps its configured
                    // address.
                    url = null;
                }

                DataConnection raw = FormHost.DataConnections[dsName];

                if (raw == null)
                    throw new RulesLibraryException("Data Source not found.");

                if (raw is WebServiceConnection)
                {
                    WebServiceConnection dsC = (WebServiceConnection)raw;
                    dsC.Timeout = timeout;
                    if (url != null)
                        dsC.ServiceUrl = new Uri(url);

                    XmlDocument doc = new XmlDocument();

                    // Runs with no input or output navigator; any error text is written into doc,
                    // which is checked next.
                    dsC.Execute(null, null, doc.CreateNavigator());

                    if (!String.IsNullOrEmpty(doc.InnerText))
                    {
                        // Web service errors are reported through SetError, yet execution
                        // continues to SetSuccess below.
                        SetError(doc.InnerText);
                    }
                }

                else if (raw is AdoQueryConnection)
                {
                    AdoQueryConnection ac = (AdoQueryConnection)raw;
                    ac.Timeout = timeout;
                    // Ado query and submit connections take the timeout but no URL override.
                    ac.Execute();
                }
                else if (raw is AdoSubmitConnection)
                {
                    AdoSubmitConnection sc = (AdoSubmitConnection)raw;
                    sc.Timeout = timeout;

                    sc.Execute();
                }
                else if (raw is FileSubmitConnection)
                {
                    FileSubmitConnection fs = (FileSubmitConnection)raw;
                    if (url != null)
                        fs.FolderUrl = url;
                    fs.Execute();
                }

                else if (raw is FileQueryConnection)
                {
                    FileQueryConnection fq = (FileQueryConnection)raw;
                    // For a file query connection the override replaces the file location to read
                    // from.
                    if (url != null)
                        fq.FileLocation = url;
                    fq.Execute();
                }
                else if (raw is EmailSubmitConnection)
                {
                    // Email submit connections are rejected with the same message as unknown
                    // connection types.
                    throw new RulesLibraryException(QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR);
                }
                else
                {
                    throw new RulesLibraryException(QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR);
                }

                SetSuccess(SUCCESS_TRUE);
            }

            catch (WebException wex)
            {
                // The SOAP fault is read from the QRules query-data error node, and its
                // faultstring becomes the message.
                SoapFault s = GetSoapFault(wex, domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH));
                throw new RulesLibraryException(s.faultstring);
            }
            catch (RulesLibraryException)
            {
                // Library exceptions, including the unsupported-type ones above, pass through
                // unchanged instead of being wrapped again.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are prefixed with their type name, e.g.
                // "InvalidOperationException: msg", and followed by any inner message on a new
                // tabbed line.
                string errText = e.GetType().Name + ": " + e.Message;
                if (e.InnerException != null)
                    errText += " \r\n\t" + e.InnerException.Message;

                throw new RulesLibraryException(errText);
            }
        }
		#endregion

		#region Clear Errors
        /// <summary>
        /// Clears every error on the form. The parameter list passed in is null.
        /// </summary>
        public static void ClearErrors()
        {
            string[] validParams = null;
            ValidateParameters(validParams, CLEARERRORS_ERROR_USAGE);

            FormHost.Errors.DeleteAll();
            SetSuccess(SUCCESS_TRUE);
        }
		#endregion

		#region Delimited List
        /// <summary>
        /// Joins the values of all nodes matched by an XPath into one string, using a separator and
        /// optional spacing.
        /// </summary>
        public static void DelimitedList()
        {
            string[] validParams = { "?dsname", PARAM_XPATH, "?separator", "?space" };
            ValidateParameters(validParams, DELIMITEDLIST_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string xPath = GetParamValue(PARAM_XPATH, null);
            // The separator defaults to ";". An explicitly empty separator is rejected just below.
            string separator = GetParamValue("separator", ";");
            string spaceOpt = GetParamValue("space", null);

            if (String.IsNullOrEmpty(separator))
            {
                throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);
            }

            if (!String.IsNullOrEmpty(spaceOpt))
            {
                // The spacing option is matched case-insensitively. For values "a" and "b" with
                // ";", "before" gives "a ;b", "after" gives "a; b" and "both" gives "a ; b". Any
                // other value is a usage error.
                switch (spaceOpt.ToLower())
                {
                    case "before":
                        separator = " " + separator;
                        break;
                    case "after":
                        separator = separator + " ";
                        break;
                    case "both":
                        separator = " " + separator + " ";
                        break;
                    default:
                        throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);
                }
            }

            // GetValidNodeSet throws ERROR_INVALID_XPATH when the expression cannot be used.
            XPathNodeIterator nodeIter = GetValidNodeSet(GetDataSource(dsName), xPath, ERROR_INVALID_XPATH);

            List<string> nodeValues = new List<string>();
            try
            {
                foreach (XPathNavigator node in nodeIter)
                {
                    nodeValues.Add(node.Value);
                }

                // An empty node set gives an empty result string with success still set.
                SetResult(String.Join(separator, nodeValues.ToArray()));
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // Any failure while reading nodes is reported as the generic list error, and the
                // original exception is dropped.
                throw new RulesLibraryException(DELIMITEDLIST_ERROR);
            }
        }
		#endregion

		#region Copy Rich Text
        /// <summary>
        /// Copies the rich-text (XHTML) content of one node into another. The two nodes may lie in
        /// different data sources.
        /// </summary>
        public static void CopyRichText()
        {
            string[] validParams = { "?dsnamesrc", "xpathsrc", "?dsnamedest", "xpathdest" };
            ValidateParameters(validParams, COPYRICHTEXT_ERROR_USAGE);

            string dsNameSource = GetParamValue("dsnamesrc", null);
            string xPathSource = GetParamValue("xpathsrc", null);
            string dsNameDest = GetParamValue("dsnamedest", null);
            string xPathDest = GetParamValue("xpathdest", null);

            XPathNavigator domSource = GetDataSource(dsNameSource);
            XPathNavigator domDest = GetDataSource(dsNameDest);

            XPathNavigator sourceNode = GetValidNode(domSource, xPathSource, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_SOURCE_NODE);
            XPathNavigator destNode = GetValidNode(domDest, xPathDest, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_DESTINATION_NODE);

            try
            {
                // An empty source clears the destination's value instead of copying empty markup.
                if (String.IsNullOrEmpty(sourceNode.InnerXml))
                {
                    destNode.SetValue(String.Empty);
                }
                else
                {
                    destNode.InnerXml = sourceNode.InnerXml;
                    // Empty XHTML span elements are filled after the copy.
                    MakeNonEmptySpanNodes(destNode);
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception.
                throw new RulesLibraryException(COPYRICHTEXT_ERROR_FAILED_TO_COPY, e);
            }
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Walks every descendant span in the XHTML namespace, excluding nav itself. Only those
        /// that are empty elements get a value set.
        /// </summary>
        private static void MakeNonEmptySpanNodes(XPathNavigator nav)
        {
            XPathNodeIterator spanNodes = nav.SelectDescendants("span", XHTML_NAMESPACE_URI, false);

            while (spanNodes.MoveNext())
            {
                XPathNavigator node = spanNodes.Current;
                if (node.IsEmptyElement)
                {
                    // Populate with a zero-width space, an example of empty content.
                    node.SetValue("");
                }
            }
        }
		#endregion

		#region Decrypt
        /// <summary>
        /// Decrypts, in place, every node matched by the XPath, using a password taken from a data
        /// source node. By default the password node is emptied afterwards.
        /// </summary>
        public static void Decrypt()
        {
            string[] validParams = { PARAM_XPATH, "?dsnamepass", "pass", "?clear" };
            ValidateParameters(validParams, DECRYPT_ERROR_USAGE);

            string xpath = GetParamValue(PARAM_XPATH, null);
            string dsNamePass = GetParamValue("dsnamepass", null);
            string pass = GetParamValue("pass", null);
            // clear defaults to true, so the password node is wiped unless the caller asks to keep
            // it.
            bool clear = GetBoolParamValue("clear", true);

            // Process pass
            XPathNavigator targetPass = GetPassword(dsNamePass, pass, "Cannot locate password. Please check command and retry.");

            // Process copy
            XPathNavigator root = FormHost.CreateNavigator();
            // The XPath always runs against the main form data source.
            XPathNodeIterator dom = GetValidNodeSet(root, xpath, ERROR_INVALID_XPATH);

            foreach (XPathNavigator node in dom)
            {
                // Nodes that are empty, or that are checked while the password is empty, are not
                // decrypted; they set failure and an error, and the loop moves on.
                if (ValidToDecrypt(node, targetPass.Value))
                {
                    try
                    {
                        string encData = node.Value;

                        if (encData.StartsWith(ENCRYPTED_PREFIX))
                        {
                            // Padded values carry ENCRYPTED_PREFIX. Removing it and then trimming
                            // the '=' characters that PadData added gives back the plain base64
                            // text.
                            encData = RemovePrefix(encData, true);
                            encData = UnpadData(encData);
                        }

                        string decryptedData = DecryptString(encData, targetPass.Value);

                        // A wrong password can still produce bytes. The DECRYPTED_PREFIX that
                        // Encrypt placed before the plaintext is the check that decryption really
                        // worked.
                        if (Decrypted(decryptedData))
                        {
                            // The marker prefix is removed and the rest is set as inner XML, which
                            // restores any markup the node had before encryption.
                            node.InnerXml = RemovePrefix(decryptedData, false);
                            SetSuccess(SUCCESS_TRUE);
                        }
                        else
                        {
                            throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
                        }
                    }
                    catch
                    {
                        // Every failure inside, including bad base64 or a padding error from a
                        // wrong key, becomes the single decrypt-failed error.
                        throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
                    }
                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(ENCRYPT_ERROR_NOT_VALID);
                }
            }

            // An exception thrown in the loop skips this step, leaving the password node
            // unchanged.
            if (clear)
            {
                targetPass.SetValue(String.Empty);
            }
        }

        /// <summary>
        /// True only when the decrypted text begins with DECRYPTED_PREFIX.
        /// </summary>
        private static bool Decrypted(string decryptedData)
        {
            bool toBeReturned = false;

            if (decryptedData.StartsWith(DECRYPTED_PREFIX))
            {
                toBeReturned = true;
            }

            return toBeReturned;
        }

        /// <summary>
        /// Removes one leading prefix: ENCRYPTED_PREFIX when encrypted is true, DECRYPTED_PREFIX
        /// when false. Text without that prefix is returned unchanged.
        /// </summary>
        private static string RemovePrefix(string data, bool encrypted)
        {
            if (encrypted && data.StartsWith(ENCRYPTED_PREFIX))
            {
                data = data.Remove(0, ENCRYPTED_PREFIX.Length);
            }
            if (!encrypted && data.StartsWith(DECRYPTED_PREFIX))
            {
                data = data.Remove(0, DECRYPTED_PREFIX.Length);
            }
            return data;
        }

        /// <summary>
        /// Cuts Length % 4 characters off the end. For example, a 26-character string loses 2 and
        /// becomes 24, which undoes PadData when fewer than four '=' were added.
        /// </summary>
        private static string UnpadData(string decryptedData)
        {
            int mod4 = decryptedData.Length % 4;

            if (mod4 > 0)
            {
                decryptedData = decryptedData.Substring(0, decryptedData.Length - mod4);
            }

            return decryptedData;
        }

        /// <summary>
        /// Needs a non-null node with a non-empty value and a non-empty password. Unlike
        /// ValidToEncrypt, it does not look at the prefix.
        /// </summary>
        private static bool ValidToDecrypt(XPathNavigator target, string password)
        {
            bool toBeReturned = false;

            if (target != null && !password.Equals(String.Empty) && !target.Value.Equals(String.Empty))
            {
                toBeReturned = true;
            }
            return toBeReturned;
        }

        /// <summary>
        /// Reverses EncryptString. It derives the same 32-byte key and 16-byte IV from the
        /// password, decrypts the base64 input with Rijndael, and reads the bytes as UTF-16 text.
        /// </summary>
        private static string DecryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            byte[] EncryptedData = Convert.FromBase64String(InputText);
            // The salt is the password's length written as ASCII digits; for example, "secret"
            // gives the salt "6". The same password therefore always derives the same key and IV.
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());
            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

            //Creates a symmetric Rijndael decryptor object.
            ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

            MemoryStream memoryStream = new MemoryStream(EncryptedData);

            //Defines the cryptographics stream for decryption.THe decryptor
            //contains the decryption transform.
            CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);


            // Plaintext is never longer than the ciphertext, so a buffer of the ciphertext's
            // length is enough for the Read call.
            byte[] PlainText = new byte[EncryptedData.Length];

            //Start decrypting.
            int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);

            memoryStream.Close();
            cryptoStream.Close();
			cryptoStream.Clear();
            // Only the DecryptedCount bytes actually returned are turned into text.
            string DecryptedData = Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);


            return DecryptedData;
        }		
		#endregion

		#region Encrypt
        /// <summary>
        /// Encrypts, in place, every node matched by the XPath using the password node's value. It
        /// can optionally add ENCRYPTED_PREFIX and pad the result.
        /// </summary>
        public static void Encrypt()
        {
            string[] validParams = { PARAM_XPATH, "?dsnamepass", "pass", "?clear", "?pad" };
            ValidateParameters(validParams, ENCRYPT_ERROR_USAGE);

            string xpath = GetParamValue(PARAM_XPATH, null);
            string dsNamePass = GetParamValue("dsnamepass", null);
            string pass = GetParamValue("pass", null);
            bool clear = GetBoolParamValue("clear", true);
            // pad defaults to false. Without it, the stored value is plain base64 with no
            // ENCRYPTED_PREFIX.
            bool isPad = GetBoolParamValue("pad", false);

            // Process pass
            XPathNavigator targetPass = GetPassword(dsNamePass, pass, "Cannot locate password. Please check command and retry.");



            // Process copy
            XPathNavigator root = FormHost.CreateNavigator();
            XPathNodeIterator dom = GetValidNodeSet(root, xpath, ERROR_INVALID_XPATH);

            foreach (XPathNavigator target in dom)
            {
                // Nodes that are empty, already carry ENCRYPTED_PREFIX, or are checked while the
                // password is empty are skipped; each sets failure and an error.
                if (ValidToEncrypt(target, targetPass.Value))
                {

                    try
                    {

                        // The inner XML, markup included, is marked with DECRYPTED_PREFIX before
                        // encryption, so Decrypt can later confirm success.
                        string encryptedText = EncryptString(AddPrefix(target.InnerXml, false), targetPass.Value);


                        if (isPad)
                        {
                            // Prefixing comes before padding, so padding brings the whole stored
                            // string to a multiple of four. For example, a 24-character base64
                            // value with a 6-character prefix is 30 long and gets "==" to reach
                            // 32.
                            encryptedText = AddPrefix(encryptedText, true);
                            encryptedText = PadData(encryptedText);

                        }
                        // SetValue stores the ciphertext as text and replaces any child markup of
                        // the node.
                        target.SetValue(encryptedText);

                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch
                    {
                        // Every failure becomes the single encrypt-failed error, and the original
                        // exception is dropped.
                        throw new RulesLibraryException(ENCRYPT_ERROR_FAILED_TO_ENCRYPT);
                    }

                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(ENCRYPT_ERROR_NOT_VALID);
                }
            }

            if (clear)
            {
                targetPass.SetValue(String.Empty);
            }
        }

        /// <summary>
        /// Needs a non-null node whose value is not empty and does not already start with
        /// ENCRYPTED_PREFIX, plus a non-empty password.
        /// </summary>
        private static bool ValidToEncrypt(XPathNavigator target, string password)
        {
            bool toBeReturned = false;

            if (target != null && !target.Value.StartsWith(ENCRYPTED_PREFIX) && !password.Equals(String.Empty) && !target.Value.Equals(String.Empty))
            {
                toBeReturned = true;
            }
            return toBeReturned;
        }

        /// <summary>
        /// Adds ENCRYPTED_PREFIX when encrypted is true, or DECRYPTED_PREFIX when false, unless the
        /// text already starts with it.
        /// </summary>
        private static string AddPrefix(string data, bool encrypted)
        {
            if (encrypted && !(data.StartsWith(ENCRYPTED_PREFIX)))
            {
                data = ENCRYPTED_PREFIX + data;
            }
            if (!(encrypted) && !(data.StartsWith(DECRYPTED_PREFIX)))
            {
                data = DECRYPTED_PREFIX + data;
            }
            return data;
        }

        /// <summary>
        /// Appends '=' until the length is a multiple of four. For example, 30 characters become
        /// 32, while 28 stay unchanged.
        /// </summary>
        private static string PadData(string encryptedData)
        {
            int mod4 = encryptedData.Length % 4;
            if (mod4 > 0)
            {
                // base64 padding with =
                encryptedData = encryptedData.PadRight(encryptedData.Length + 4 - mod4, '=');
            }
            return encryptedData;
        }

        /// <summary>
        /// Encodes the text as UTF-16, encrypts it with Rijndael using a key and IV derived from
        /// the password, and returns base64. The result length is always a multiple of four.
        /// </summary>
        private static string EncryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);

            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());
            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

            //Creates a symmetric Rijndael encryptor object.
            ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

            MemoryStream memoryStream = new MemoryStream();

            //Defines a stream that links data streams to cryptographic transformations
            CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);

            //Performs the actual encrytion
            cryptoStream.Write(PlainText, 0, PlainText.Length);

            // FlushFinalBlock writes the last padded block. Reading the memory stream before it
            // would drop the end of the ciphertext.
            cryptoStream.FlushFinalBlock();

            byte[] CipherBytes = memoryStream.ToArray();

            memoryStream.Close();
            cryptoStream.Close();

            string EncryptedData = Convert.ToBase64String(CipherBytes);

			cryptoStream.Clear();

            return EncryptedData;

        }		
		#endregion

		#region Filter Owssvr
        /// <summary>
        /// Runs a file query connection with FilterField/FilterValue pairs added to its URL. Field
        /// names and values come as two lists sharing one delimiter.
        /// </summary>
        public static void FilterOwssvr()
        {
            string[] validParams = { PARAM_DSNAME, "filter", PARAM_VALUE, "?delimiter" };
            ValidateParameters(validParams, FILTEROWSSVR_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string filterList = GetParamValue("filter", null);
            string valueList = GetParamValue(PARAM_VALUE, null);
            // The delimiter defaults to a comma and must be a single character.
            string delimiter = GetParamValue("delimiter", ",");

            VerifyDataConnectionExists(dsName);

            FilterOwssvr(dsName, filterList, valueList, delimiter);
        }

        private static void FilterOwssvr(string dsname, string filterList, string valueList, string delimiter)
        {
            // Verify one char length delimiter
            if (delimiter.Length > 1)
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_DELIMITER);
            }

            char delim = delimiter[0];

            // Filters and values are split the same way and matched by position, so their counts
            // must be equal.
            string[] filters = filterList.Split(delim);
            string[] values = valueList.Split(delim);

            // Verify same number of filter values as filter fields
            if (filters.Length == values.Length)
            {
                // Filter field and value parameter indexes are 1-based

                int i = 1;
                string filterParamStr = "";
                FileQueryConnection fileQueryConnection = (FileQueryConnection)FormHost.DataConnections[dsname];

                foreach (string filter in filters)
                {
                    // Only values are URL-escaped; field names are trimmed and appended as given.
                    // For example, filters "Title,Status" with values "A B,Open" give
                    // "&FilterField1=Title&FilterValue1=A%20B&FilterField2=Status&FilterValue2=Open".
                    string filterValue = Uri.EscapeDataString(values[i - 1].Trim());
                    filterParamStr += "&FilterField" + i.ToString() + "=" + filter.Trim() + "&FilterValue" + i.ToString() + "=" + filterValue;
                    i++;
                }

                string origUrl = fileQueryConnection.FileLocation;
                // The pairs are added to the configured location, which is expected to hold a
                // query string already, since each pair starts with "&".
                fileQueryConnection.FileLocation = fileQueryConnection.FileLocation + filterParamStr;

                try
                {
                    try
                    {
                        // InfoPath does not appear to throw on time-out. As such, 
                        // this method may appear to work, but will fail to 
                        // update the fields if the time out period is exceeded.
                        fileQueryConnection.Execute();
                        // The result is the filtered URL that was queried.
                        SetResult(fileQueryConnection.FileLocation);
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception e)
                    {
                        // The error names the URL that failed, which helps when checking the
                        // filter string.
                        string errStr = String.Format(FILTEROWSSVR_ERROR_EXECUTE, fileQueryConnection.FileLocation, e.Message);
                        if (e.InnerException != null)
                        {
                            //Appending the inner exception detail if avialable
                            errStr = errStr + "\r\n\r\nInner exception: " + e.InnerException.Message;
                        }
                        throw new RulesLibraryException(errStr);
                    }
                }

                finally
                {
                    // The original location is restored whether the query succeeds or fails, so
                    // repeated calls do not pile up filters.
                    fileQueryConnection.FileLocation = origUrl;
                }
            }
            else
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_FILTER_FIELD_COUNT_MISMATCH);
            }
        }
		#endregion

		#region Format Date
        /// <summary>
        /// Parses a date and formats it with a .NET format string, using "d" (short date) by
        /// default.
        /// </summary>
        public static void FormatDate()
        {
            string[] validParams = { "date", "?format" };
            ValidateParameters(validParams, FORMATDATE_ERROR_USAGE);

            string date = GetParamValue("date", null);
            string format = GetParamValue(PARAM_FORMAT, "d");

            try
            {
                // ValidDate decides whether the text is accepted; TryParse then fills dt, and its
                // return value is not checked.
                if (ValidDate(date))
                {
                    DateTime dt;
                    DateTime.TryParse(date, out dt);

                    // An invalid custom format string throws here and is reported as a generic
                    // format failure.
                    SetResult(dt.ToString(format));
                    SetSuccess(SUCCESS_TRUE);
                }

                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(FORMATDATE_ERROR_USAGE);
                }
            }
            catch
            {
                throw new RulesLibraryException("Failed to format date.");
            }
        }
		#endregion

		#region Get Attachment Attribute
        /// <summary>
        /// Decodes the attachment at the XPath and returns one part of it: name, extension, size,
        /// or the raw file bytes re-encoded as base64.
        /// </summary>
        public static void GetAttachmentAttribute()
        {
            string[] validParams = { "?dsname", PARAM_XPATH, "attr" };
            ValidateParameters(validParams, GETATTACHMENTATTRIBUTE_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string xpath = GetParamValue(PARAM_XPATH, null);
            // The attr parameter is lowercased, so "Name" and "NAME" both match.
            string attr = GetParamValue("attr", null).ToLower();

            string[] validAttrs = { "name", "ext", "size", "file" };
            if (!validAttrs.Contains(attr))
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_INVALID_ATTRIBUTE);
                return;
            }

            XPathNavigator dom = GetDataSource(dsName);
            XPathNavigator targetNode = GetValidNode(dom, xpath, GETATTACHMENTATTRIBUTE_ERROR_FAILED_TO_SELECT_ATTACHMENT);

            // A node that exists but is empty (no file attached) gives failure with a
            // blank-attachment error rather than an exception.
            if (targetNode == null || String.IsNullOrEmpty(targetNode.Value))
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_BLANK_ATTACHMENT);
                return;
            }

            string base64Value = targetNode.Value;

            string fileName;
            string fileExt;
            int fileLength;
            byte[] fileData;

            GetBase64Values(base64Value, out fileName, out fileExt, out fileLength, out fileData);

            switch (attr)
            {
                case "name":
                    SetResult(fileName);
                    break;
                case "ext":
                    SetResult(fileExt);
                    break;
                case "size":
                    SetResult(fileLength.ToString());
                    break;
                case "file":
                    // "file" returns only the file bytes, re-encoded as base64, without the
                    // attachment's header data.
                    SetResult(Convert.ToBase64String(fileData));
                    break;
            }
            SetSuccess(SUCCESS_TRUE);
        }
		#endregion

		#region Get Environment
        /// <summary>
        /// Reports whether the form runs on mobile, in a browser, or in the client.
        /// </summary>
        public static void GetEnvironment()
        {
            string[] validParams = null;
            ValidateParameters(validParams, GETENVIRONMENT_ERROR_USAGE);
            try
            {
                // Mobile is checked first, so it takes precedence if both mobile and browser flags
                // are set.
                if (Application.Environment.IsMobile)
                {
                    SetResult(GETENVIRONMENT_MOBILE);
                    SetSuccess(SUCCESS_TRUE);
                }
                else if (Application.Environment.IsBrowser)
                {
                    SetResult(GETENVIRONMENT_BROWSER);
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    SetResult(GETENVIRONMENT_CLIENT);
                    SetSuccess(SUCCESS_TRUE);
                }
            }
            catch (Exception)
            {
                throw new RulesLibraryException(GETENVIRONMENT_ERROR_FAILED_TO_GET_ENVIRONMENT);
            }
        }
		#endregion

		#region Get Error Count
        /// <summary>
        /// Returns the number of form errors as a decimal string.
        /// </summary>
        public static void GetErrorCount()
        {
            string[] validParams = null;
            ValidateParameters(validParams, GETERRORCOUNT_ERROR_USAGE);

            SetResult(FormHost.Errors.Count.ToString());
            SetSuccess(SUCCESS_TRUE);
        }
		#endregion

		#region Get Full DateTime
        /// <summary>
        /// Formats the current local time, using "o" (the round-trip ISO 8601 pattern) by default.
        /// </summary>
        public static void GetFullDateTime()
        {
            string[] validParams = { "?format" };
            try
            {
                ValidateParameters(validParams, FORMATDATE_ERROR_USAGE);
                String format = GetParamValue(PARAM_FORMAT, "o");
                String dateResult = DateTime.Now.ToString(format);

                SetResult(dateResult);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                // Parameter errors and bad format strings both end up as this message.
                throw new RulesLibraryException("Failed to format date.", ex.Message);
            }
        }		
		#endregion

		#region Insert Pi
        /// <summary>
        /// Adds a processing instruction before the root element of a data source. It can replace
        /// an existing one with the same name when update is true.
        /// </summary>
        public static void InsertPi()
        {
            string[] validParams = { "name", "data", "?update", "?dsname" };
            ValidateParameters(validParams, INSERTPI_ERROR_USAGE);

            string name = GetParamValue("name", null);
            string data = GetParamValue("data", null);
            bool update = GetBoolParamValue("update", false);
            string dsName = GetParamValue(PARAM_DSNAME, null);

            // Make valid ins pi name
            name = name.Replace("\"", "&quot;");

            XPathNavigator dom = GetDataSource(dsName);

            XPathNavigator pi = dom.SelectSingleNode(String.Format("/processing-instruction()[name() = \"{0}\"]", name));

            // A matching instruction with update false is a reported failure, not an exception.
            if (pi != null && !update)
            {
                SetError(INSERTPI_ERROR_PI_EXISTS);
                SetSuccess(SUCCESS_FALSE);
            }
            else
            {
                // The instruction is built in a separate document, and InsertBefore copies it into
                // the data source through its navigator.
                XmlDocument doc = new XmlDocument();

                XmlProcessingInstruction processingInstruction = doc.CreateProcessingInstruction(name, data);

                if (pi != null)
                {
                    // Removing the old instruction first leaves only one instruction with this
                    // name.
                    pi.DeleteSelf();
                }

                // Insert the pi immediately before the first element:
                dom.SelectSingleNode("/*").InsertBefore(processingInstruction.CreateNavigator());

                SetSuccess(SUCCESS_TRUE);
            }
        }
		#endregion

		#region Generate Random Number
        /// <summary>
        /// Returns a random integer. With no bounds it covers the full non-negative range; with max
        /// alone it ranges from 0 up to but not including max; with both it ranges from min up to
        /// but not including max.
        /// </summary>
        public static void GenerateRandomNumber()
        {
            string[] validParams = { "?max", "?min" };
            ValidateParameters(validParams, GENERATERANDOMNUMBER_ERROR_USAGE);

            string max = GetParamValue("max", String.Empty);
            string min = GetParamValue("min", String.Empty);

            // A min without a max is rejected before any parsing.
            if ((!String.IsNullOrEmpty(min)) && String.IsNullOrEmpty(max))
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_WITHOUT_MAX);
            }

            // A new Random is created on each call and seeded from the clock, so two calls very
            // close together can return the same number.
            Random rand = new Random();
            int? result = null;
            if (String.IsNullOrEmpty(min) && (String.IsNullOrEmpty(max)))
            {
                // If neither min or max is provided, a full-range positive random number is provided:
                result = rand.Next();
            }

            else
            {
                if (!String.IsNullOrEmpty(max))
                {
                    int maxInt, minInt;
                    bool parsedMax = Int32.TryParse(max, out maxInt);
                    if (parsedMax)
                    {
                        if (!String.IsNullOrEmpty(min))
                        {
                            bool parsedMin = Int32.TryParse(min, out minInt);
                            if (parsedMin)
                            {
                                if (minInt <= maxInt)
                                {
                                    // The upper bound is exclusive. For example, min 1 and max 6
                                    // give 1 to 5, and min equal to max always returns min.
                                    result = rand.Next(minInt, maxInt);
                                }
                                else
                                {
                                    throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_GREATER_THAN_MAX);
                                }
                            }
                            else
                            {
                                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_NOT_NUMBER);
                            }
                        }
                        else
                        {
                            // Random.Next(int) rejects negative values, so a negative max without
                            // min is caught here with a clearer message.
                            if (maxInt < 0)
                            {
                                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_NEGATIVE_MAX_WITHOUT_MIN);
                            }
                            // For example, max 10 gives 0 to 9, and max 0 always gives 0.
                            result = rand.Next(maxInt);
                        }
                    }
                    else
                    {
                        throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MAX_NOT_NUMBER);
                    }
                }
            }

            if (result.HasValue)
            {
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_FAILED);
            }
        }
		#endregion

		#region Remove Pi
        /// <summary>
        /// Removes a named processing instruction from the main data source.
        /// </summary>
        public static void RemovePi()
        {
            string[] validParams = { "name" };
            ValidateParameters(validParams, REMOVEPI_ERROR_USAGE);

            string name = GetParamValue("name", null);

            // A null data source name selects the main form data.
            RemovePi(name, null);
        }

        /// <summary>
        /// Deletes the first instruction with the name and reports success. If none is found, it
        /// reports failure and an error.
        /// </summary>
        private static void RemovePi(string name, string dsName)
        {
            XPathNavigator dom = GetDataSource(dsName);
            XPathNavigator pi = GetPi(dom, name);

            if (pi != null)
            {
                pi.DeleteSelf();
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                SetError(REMOVEPI_ERROR_PI_NOT_FOUND);
                SetSuccess(SUCCESS_FALSE);
            }
        }

        /// <summary>
        /// Finds a top-level processing instruction by name, quoting the name the same way as
        /// InsertPi so both find the same node.
        /// </summary>
        private static XPathNavigator GetPi(XPathNavigator dom, string name)
        {

            name = name.Replace("\"", "&quot;");
            XPathNavigator pi = dom.SelectSingleNode(String.Format("/processing-instruction()[name() = \"{0}\"]", name));
            return pi;
        }
		#endregion

		#region Set Caption
        /// <summary>
        /// Always throws; the browser host cannot set the window caption.
        /// </summary>
        private static void SetCaption()
        {
            throw new RulesLibraryException("SetCaption is not available for browser forms.");
        }
		#endregion

		#region Set Save
        /// <summary>
        /// Always throws; browser forms do not support this save setting.
        /// </summary>
        private static void SetSave()
        {
            throw new RulesLibraryException("SetSave is not available for browser forms.");
        }
		#endregion

		#region Get Week Day
        /// <summary>
        /// Returns, as yyyy-MM-dd, the date of the given weekday in the Sunday-to-Saturday week
        /// that contains the date (today by default).
        /// </summary>
        public static void GetWeekDay()
        {
            string[] validParams = { "?date", "day" };
            ValidateParameters(validParams, GETWEEKDAY_ERROR_USAGE);

            string date = GetParamValue("date", "");
            string day = GetParamValue("day", null);

            try
            {
                // -1 matches no DayOfWeek value and marks an unrecognised day name; it is tested
                // after the switch.
                DayOfWeek weekDay = (DayOfWeek)(-1);

                // Full names and two-letter abbreviations are accepted in any case.
                switch (day.ToLower())
                {
                    case "monday":
                    case "mo":
                        weekDay = DayOfWeek.Monday;
                        break;

                    case "tuesday":
                    case "tu":
                        weekDay = DayOfWeek.Tuesday;
                        break;

                    case "wednesday":
                    case "we":
                        weekDay = DayOfWeek.Wednesday;
                        break;

                    case "thursday":
                    case "th":
                        weekDay = DayOfWeek.Thursday;
                        break;

                    case "friday":
                    case "fr":
                        weekDay = DayOfWeek.Friday;
                        break;

                    case "saturday":
                    case "sa":
                        weekDay = DayOfWeek.Saturday;
                        break;

                    case "sunday":
                    case "su":
                        weekDay = DayOfWeek.Sunday;
                        break;
                }

                if ((int)weekDay >= 0)
                {
                    DateTime dateResult = DateTime.Now;

                    if (!String.IsNullOrEmpty(date))
                    {
                        if (ValidDate(date))
                        {
                            // ValidDate has already accepted the text, and TryParse replaces the
                            // current time with the parsed date.
                            DateTime.TryParse(date, out dateResult);
                        }
                        else
                        {
                            throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
                        }
                    }

                    // DayOfWeek runs from Sunday = 0 to Saturday = 6. For a Wednesday (3),
                    // "monday" (1) gives 2 and moves back two days, while "friday" (5) gives -2
                    // and moves forward two days.
                    int numDay = (int)dateResult.DayOfWeek - (int)weekDay;
                    // .Date drops the time of day, which matters when the current time was used.
                    dateResult = dateResult.AddDays(-1 * numDay).Date;

                    SetResult(dateResult.ToString("yyyy-MM-dd"));
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    throw new RulesLibraryException(GETWEEKDAY_ERROR_INVALID_DAY);
                }
            }
            catch (RulesLibraryException)
            {
                // Library errors, such as an invalid day or date, keep their specific messages.
                throw;
            }
            catch
            {
                // Anything else, such as a null day name, becomes the generic date error.
                throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
            }
        }
		#endregion		

    }
}
