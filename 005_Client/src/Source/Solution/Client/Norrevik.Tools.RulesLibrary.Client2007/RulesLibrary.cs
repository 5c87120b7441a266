using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

using Microsoft.Office.InfoPath;
using DataConnection = Microsoft.Office.InfoPath.DataConnection;
using Application = Microsoft.Office.InfoPath.Application;

// RULES ASSEMBLY
namespace Norrevik.Tools.RulesLibrary
{
	public abstract partial class Commands
	{
		static internal void AttachToSharePointList_Client(string dsname, string url, string guid, string id, XPathNodeIterator attachmentNodes, string name, string namexpath, string nameFormat, bool clear)
		{
			if (string.IsNullOrEmpty(nameFormat)) nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
			VerifyDataConnectionExists(dsname);

			WebServiceConnection ws = (WebServiceConnection)FormHost.DataConnections[dsname];
			ConfigureWebServiceConnection(ws, url);

			string firstListName = null;
			try
			{
			foreach (XPathNavigator attachmentNode in attachmentNodes)
			{
				if (string.IsNullOrEmpty(attachmentNode.Value))
				{
					SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
					SetSuccess(SUCCESS_FALSE);
					continue;
				}

				string fileAsString = attachmentNode.Value;
				string attName;
				string attExtension;
				int attIndex; //not used
				byte[] file;
				GetBase64Values(fileAsString, out attName, out attExtension, out attIndex, out file);

				attName = GenerateAttachmentName(name, namexpath, attName, attExtension, attachmentNode, nameFormat, out origAttName);

				SetQueryFields(dsname, guid, id, attName, file);
				if (firstListName == null) firstListName = origListName;

				//Add Attachment
				AddAttachment_Client(ws, attachmentNode, clear);
			}
			}
			finally
			{
			if (origUri != null) ws.ServiceUrl = origUri;
			if (firstListName != null) FormHost.DataSources[((DataConnection)ws).Name].CreateNavigator().SelectSingleNode("//*[starts-with(local-name(), 'listName')]").SetValue(firstListName);
			}
		}

		private static string GenerateAttachmentName(string name, string namexpath, string attName, string attExtension, XPathNavigator attachmentNode, string nameFormat, out string originalName)
		{
			originalName = attName;
			string attRename = string.Format(nameFormat, DateTime.Now, SharePointCommon.MakeSharePointFileName(attName));

			//Get the original file name and rename the attachment if a name suffix is provided
			if (!string.IsNullOrEmpty(namexpath))
			{
				XPathNavigator nameNode = GetValidNode(attachmentNode, namexpath, SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE);
				originalName = SharePointCommon.GetValidFileName(nameNode.Value, attExtension);
				attRename = string.Format(nameFormat, DateTime.Now, originalName);
			}
			//elseif filename is provided use that as original name
			else if (!string.IsNullOrEmpty(name))
			{
				originalName = SharePointCommon.GetValidFileName(name, attExtension);
				attRename = string.Format(nameFormat, DateTime.Now, originalName);
			}
			return attRename;
		}

		static private void AddAttachment_Client(WebServiceConnection ws, XPathNavigator node, bool clear)
		{
			XmlDocument soap_query = new XmlDocument();
			XmlDocument soap_error = new XmlDocument();
			XPathNavigator soap_query_nav = soap_query.CreateNavigator();
			XPathNavigator soap_error_nav = soap_error.CreateNavigator();
			try
			{
				ws.Execute(null, soap_query_nav, soap_error_nav);
				XPathNavigator result = soap_query_nav.SelectSingleNode("//*[starts-with(local-name(), 'AddAttachmentResult')]");
				string url = ws.ServiceUrl.ToString(); //this should be http://sitename/sitepath/_vti_bin/lists.asmx
				GetSharePointSite(ref url); //get the sitepath, url is now http://sitename/sitepath/
				string listPath = string.Format("{0}{1}", url, result != null ? result.Value : "");

				SetResult(listPath);
				//add image attributes
				if (ImageAttributesExist(node))
				{
					if (clear)
					{
						node.MoveToFirstChild();
						node.DeleteSelf();
						node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
					}
					node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(origAttName);
					node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(listPath);
				}

				SetSuccess(SUCCESS_TRUE);
			}
			catch
			{
				XPathNavigator soapFaultText = soap_error_nav.SelectSingleNode("//*[starts-with(local-name(), 'errorstring')]");
				if (soapFaultText != null)
				{
					throw new RulesLibraryException(string.Format(ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST, soapFaultText.Value));
				}
				else
					throw;
			}
		}

		private static bool ImageAttributesExist(XPathNavigator node)
		{
			if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME) != null
			    && node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK) != null)
				return true;
			return false;
		}

		static void GetSharePointSite(ref string url)
		{
			//url passed in is http://sitename/sitepath/_vti_bin/lists.asmx
			int pos = url.IndexOf("_vti_bin");
			if (pos > 0)
			{
				url = url.Substring(0, pos);
			}
		}

		private static void SetQueryFields(string dsname, string guid, string id, string attName, byte[] file)
		{
			//setup and execute the query
			XPathNavigator nav = FormHost.DataSources[dsname].CreateNavigator();
			XPathNavigator listName = nav.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
			XPathNavigator itemId = nav.SelectSingleNode("//*[starts-with(local-name(), 'listItemID')]");
			XPathNavigator fileName = nav.SelectSingleNode("//*[starts-with(local-name(), 'fileName')]");
			XPathNavigator attachment = nav.SelectSingleNode("//*[starts-with(local-name(), 'attachment')]");
			origListName = listName.Value;
			if (!string.IsNullOrEmpty(guid))
			{
				listName.SetValue(guid);
			}
			itemId.SetValue(id);
			fileName.SetValue(attName);
			attachment.SetValue(Convert.ToBase64String(file));
		}

		static private void ConfigureWebServiceConnection(WebServiceConnection ws, string url)
		{
			origUri = ws.ServiceUrl;
			if (!(string.IsNullOrEmpty(url)))
			{
				if (url.EndsWith("_vti_bin/lists.asmx"))
					ws.ServiceUrl = new Uri(url);
				else
					throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_INCORRECT_URL);
			}
			
		}

		private static bool ValidUri(string url)
		{
			if (string.IsNullOrEmpty(url))
				return false;
			try
			{
				new Uri(url);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool ValidGuid(string strGuid)
		{
			if (string.IsNullOrEmpty(strGuid))
				return false;
			try
			{
				new Guid(strGuid);
				return true;
			}
			catch
			{
				throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID);
			}
		}
		private static bool ValidateGuid(string strGuid, out Guid listGuid)
		{
			listGuid = Guid.Empty;
			if (string.IsNullOrEmpty(strGuid))
				return false;

			try
			{
				listGuid = new Guid(strGuid);
				return true;
			}
			catch
			{
				throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID);
			}
		}

		public static string FormUri
		{
			get { return FormHost.FormState[QRULES_FORM_URI_KEY] as string; }
		}

		public static void ChangeSubmitUrl()
		{
			string[] parameters = { PARAM_SUBMIT, "?url" };

			//validation
			ValidateParameters(parameters, CHANGESUBMITURL_ERROR_USAGE);

			// get required params
			string submit = GetParamValue(PARAM_SUBMIT, null);

			// get optional params
			string url = GetParamValue(PARAM_URL, string.Empty);

			VerifyDataConnectionExists(submit);

			ChangeSubmitUrl(submit, url);
		}

		private static void ChangeSubmitUrl(string submit, string url)
		{
			//logic
			// if url is empty, use the forms current url and generate url
			if (string.IsNullOrEmpty(url))
			{
				url = FormUri;
			}

			// If still empty, try to generate the url from form data
			if (string.IsNullOrEmpty(url))
				url = GetFormUrl();

			// if still empty, throw an error
			if (string.IsNullOrEmpty(url))
			{
				SetSuccess(SUCCESS_FALSE);
				throw new RulesLibraryException(CHANGESUBMITURL_ERROR_CREATING_URL);
			}

			FileSubmitConnection submitConn = (FileSubmitConnection)FormHost.DataConnections[submit];

			//there doesn't seem to be a way to find out if the foder exists or not, so nothing to validate before we attempt to change it
			submitConn.FolderUrl = url;

			SetResult(url);
			SetSuccess(SUCCESS_TRUE);
		}

		private static string GetFormUrl()
		{
			string formUrl = "";

			XPathNavigator nav = FormHost.MainDataSource.CreateNavigator();
			XPathNavigator node = nav.SelectSingleNode("/processing-instruction()[local-name(.) = \"mso-infoPathSolution\"]", FormHost.NamespaceManager);
			if (node != null)
			{
				string pi = node.Value;
				pi = node.Value.ToLower();
				// href is the last parameter, the last quote is the next position of the quote following the url
				int startPos = pi.LastIndexOf("href=\"");
				startPos = startPos + 6;
				int endPos = pi.LastIndexOf("/forms/template.xsn\"");
				if (endPos > startPos) //i.e. found
					formUrl = pi.Substring(startPos, endPos - startPos);
			}
			return formUrl;
		}

		public static void DeleteFromSharePoint()
		{
			string[] parameters = { PARAM_URL };

			// validation
			ValidateParameters(parameters, DELETEFROMSHAREPOINT_ERROR_USAGE);

			// get required params
			string url = GetParamValue(PARAM_URL, null);

			// additional pameter validation
			if (string.IsNullOrEmpty(url))
				throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR_BLANK_URL);

			DeleteFromSharePoint_Client(url);
		}

		static private void DeleteFromSharePoint_Client(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "DELETE";
			request.Credentials = CredentialCache.DefaultCredentials;
			request.AllowWriteStreamBuffering = true;

			HttpWebResponse response = null;

			//Get the response
			response = (HttpWebResponse)request.GetResponse();
			HttpStatusCode status = response.StatusCode;
			response.Close();

			//Verify that the file was succesfully deleted
			if (status == HttpStatusCode.OK || status == HttpStatusCode.NoContent)
			{
				SetSuccess(SUCCESS_TRUE);
				return;
			}
			// if we get here, something happened that was unexpected and we should raise a rules error
			throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR);
		}

		private static void GetFileName()
		{
			try
			{
				// determine the type of environment
				string result = String.Empty;
				if (OpenedInClient())
				{
					// it's client
					// Note: errors returned from ActiveWindow are typically due to ActiveWindow not being set 
					// or changing a document while form is busy (e.g. dragging old into new, or offline -> publish)

					result = Application.ActiveWindow.Caption;

					if (string.IsNullOrEmpty(result))
						throw new ArgumentException();
				}
				else
				{
					result = GetInputParameter(XMLLOCATION);
					if (result == null) throw new ArgumentException();
					//remove all folders
					if (!string.IsNullOrEmpty(result) && result.Contains("/"))
					{
						int lastPos = result.LastIndexOf("/");
						result = result.Substring(lastPos + 1);//get rid of all folders, we jsut need the file name
					}
				}
				SetResult(result);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (Exception ex)
			{
				throw new RulesLibraryException(string.Format(GETFILENAME_ERROR, ex.Message));
			}
		}

		static void RelinkDocument()
		{
			string[] parameters = { "href", "?version", "?urn" };

			// validation
			ValidateParameters(parameters, RELINK_ERROR_USAGE);

			// get required params
			string href = GetParamValue("href", null);

			// get optional params
			string nameVersion = GetParamValue(RELINK_PARAMETER_VERSION, null);
			string nameUrn = GetParamValue(RELINK_PARAMETER_URN, null);

			// get PI 
			XPathNavigator dataSource = GetDataSource(null);
			XPathNavigator pi = GetPi(dataSource, INFOPATH_PI_NAME);
			if (pi == null)
				throw new RulesLibraryException(RELINK_ERROR_PINOTFOUND);

			// PI returns something like:
			//   href="..." name="..." solutionVersion="..."
			// we need to make it an xml doc (wrap in root), modify the attributes and put it back (remove root)

			// wrap in root element to parse as xml doc
			string plusRoot = "<root " + pi.Value + "/>";

			// load to xml doc
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(plusRoot);

			// get root node and modify attributes
			XmlNode root = doc.DocumentElement;

			// set href attribute
			SetAttribute(root, "href", href);

			// set version attribute, if provided
			if (nameVersion != null)
			{
				if (!VersionNumberIsValid(nameVersion))
					throw new RulesLibraryException(string.Format(RELINK_ERROR_INVALIDVERSION_FORMAT, nameVersion));
				SetAttribute(root, INFOPATH_SOLUTIONVER_ATTRIBUTE, nameVersion);
			}

			// set name attribute, if provided
			if (nameUrn != null)
				SetAttribute(root, "name", nameUrn);

			// remove root element and set PI as new value
			string newPi = doc.OuterXml.Substring(6, doc.OuterXml.Length - 6 - 2);

			//logic
			pi.SetValue(newPi);
			SetSuccess(SUCCESS_TRUE);
		}

		static private bool VersionNumberIsValid(string version)
		{
			string regEx = @"^(?:\d+\.){3}\d+$";
			return Regex.IsMatch(version, regEx, RegexOptions.Singleline);
		}

		static void SetAttribute(XmlNode node, string attributeName, string value)
		{
			XmlElement root = node as XmlElement;
			root.SetAttribute(attributeName, value);
		}

		private static void ChangeConnectionUrl()
		{
			string[] parameters = { PARAM_DSNAME, PARAM_URL, "?listguid" };
			ValidateParameters(parameters, CHANGECONNECTIONURL_USAGE);

			//get params
			string dsName = GetParamValue(PARAM_DSNAME, null);
			string url = GetParamValue(PARAM_URL, null);
			string listGuid = GetParamValue(PARAM_LIST_GUID, null);

			DataConnection conn = GetDataConnection(dsName);

			//logic
			try
			{
				ChangeConnectionUrl(conn, url, listGuid);
				SetResult(url);
				SetSuccess(SuccessValue.True);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new RulesLibraryException(CHANGECONNECTIONURL_ERROR + ex.Message);
			}
		}

		private static void ChangeConnectionUrl(DataConnection conn, string url, string listGuid)
		{
			WebServiceConnection ws = conn as WebServiceConnection;
			if (ws != null)
			{
				ws.ServiceUrl = new Uri(url);
				return;
			}

			FileSubmitConnection fileSubmit = conn as FileSubmitConnection;
			if (fileSubmit != null)
			{
				fileSubmit.FolderUrl = url;
				return;
			}

			FileQueryConnection fileQuery = conn as FileQueryConnection;
			if (fileQuery != null)
			{
				fileQuery.FileLocation = url;
				return;
			}

			throw new RulesLibraryException(CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE);
		}

		public static void SetFocus()
		{
			VerifyEnvironment("SetFocus");
			//validate parameters
			string[] parameters = { "?dsname", PARAM_XPATH };

			ValidateParameters(parameters, SETFOCUS_ERROR_USAGE);

			//get params
			string dsname = GetParamValue(PARAM_DSNAME, null);
			string xpath = GetParamValue(PARAM_XPATH, null);


			//logic
			XPathNavigator dataSource = GetDataSource(dsname);
			XPathNavigator target = GetValidNode(dataSource, xpath, "Failed to select target field.");
			try
			{
				FormHost.CurrentView.SelectText(target);
			}
			catch
			{
				throw new RulesLibraryException(SETFOCUS_ERROR_FAILED_TO_SET_FOCUS);
			}
		}

		public static void Print()
		{
			string[] parameters = { "?dialog" };
			ValidateParameters(parameters, PRINT_ERROR_USAGE);

			VerifyEnvironment("Print");

			//get params
			bool showDialog = GetBoolParamValue("dialog", false);

			//logic
			try
			{
				FormHost.Print(showDialog);
			}
			catch
			{
				throw new RulesLibraryException(PRINT_ERROR_FAILED_TO_PRINT);
			}

			SetSuccess(SUCCESS_TRUE);
		}

		public static void QueryData()
		{
			string[] parameters = { PARAM_DSNAME, "?timeout", "?url", "?ssappid" };

			//validate params
			ValidateParameters(parameters, QUERYDATA_ERROR_USAGE);

			//get params
			string dsname = GetParamValue(PARAM_DSNAME, null);
			string url = GetParamValue(PARAM_URL, null);
			int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));

			VerifyDataConnectionExists(dsname);

			//execute query
			QueryData(dsname, url, timeout);
		}

		private static SoapFault GetSoapFault(WebException wex, XPathNavigator error)
		{
			SoapFault f = new SoapFault();

			f.faultstring = wex.Message;
			if (wex.InnerException != null)
				f.faultstring += " \r\n" + wex.InnerException.Message;

			// note that the faultcode and faultstring should always be returned after microsoft executes the webservice connection
			// this changes the soap error into a wex
			// to be safe we'll use one performed after executing a web connection if it exists
			XmlNamespaceManager nm = new XmlNamespaceManager(error.NameTable);
			nm.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");

			XPathNavigator faultcode = error.SelectSingleNode("./soap:Fault/faultcode", nm);
			XPathNavigator faultstring = error.SelectSingleNode("./soap:Fault/faultstring", nm);
			XPathNavigator detail = error.SelectSingleNode("./soap:Fault/detail", nm);
			if (faultcode != null)
				f.faultcode = faultcode.Value;
			if (faultstring != null)
				f.faultstring = faultstring.Value;
			if (detail != null)
			{
				XmlDocument d = new XmlDocument();
				d.LoadXml("<detail/>");
				d.DocumentElement.InnerXml = detail.InnerXml;
				f.detailXml = d;
			}
			return f;
		}

		private static void QueryData(string dsName, string url, int timeout)
		{
			try
			{
				if (url != null && url.Trim().Length == 0)
				{
					url = null;
				}

				// Find the IP data connection pointed to by the "dsname" argument
				DataConnection conn = FormHost.DataConnections[dsName];
				if (conn == null)
					throw new RulesLibraryException("Data Source not found.");

				if (conn is WebServiceConnection)
				{
					WebServiceConnection ws = (WebServiceConnection)conn;
					ws.Timeout = timeout;
					if (url != null)
						ws.ServiceUrl = new Uri(url); //URL validity not checked here, might throw execption and will be handled in the catch below
					XmlDocument soap_error = new XmlDocument();
					ws.Execute(null, null, soap_error.CreateNavigator());
					if (!string.IsNullOrEmpty(soap_error.InnerText))
						SetError(soap_error.InnerText);
				}
				else if (conn is AdoQueryConnection)
				{
					AdoQueryConnection ds = (AdoQueryConnection)conn;
					ds.Timeout = timeout;
					ds.Execute();
				}
				else if (conn is AdoSubmitConnection)
				{
					AdoSubmitConnection sds = (AdoSubmitConnection)conn;
					sds.Timeout = timeout;
					sds.Execute();
				}
				else if (conn is FileSubmitConnection)
				{
					FileSubmitConnection fs = (FileSubmitConnection)conn;
					if (url != null)
						fs.FolderUrl = url;
					fs.Execute();
				}
				else if (conn is FileQueryConnection)
				{
					FileQueryConnection fq = (FileQueryConnection)conn;
					if (url != null)
						fq.FileLocation = url;
					fq.Execute();
				}
				else if (conn is EmailSubmitConnection)
				{
					//not supported at this time but setion yellow need the quaery command for all connections
					throw new RulesLibraryException(QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR);
				}
				else
				{
					// it's some other type of data connetion (action?) that is not supported by this Command
					throw new RulesLibraryException(QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR);
				}

				SetSuccess(SUCCESS_TRUE);
			}
			catch (WebException wex)
			{
				SoapFault f = GetSoapFault(wex, domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH));
				throw new RulesLibraryException(f.faultstring);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch (Exception ex)
			{
				string message = ex.GetType().Name + ": " + ex.Message;
				if (ex.InnerException != null)
				{
					message += " \r\n" + //pretty print
					           "\t" + ex.InnerException.Message;
				}
				throw new RulesLibraryException(message);
			}
		}

		public static void ClearErrors()
		{
			string[] parameters = null;

			ValidateParameters(parameters, CLEARERRORS_ERROR_USAGE);
			FormHost.Errors.DeleteAll();
			SetSuccess(SUCCESS_TRUE);
		}

		public static void DelimitedList()
		{
			String[] parameters = { "?dsname", PARAM_XPATH, "?separator", "?space" };

			// validation
			ValidateParameters(parameters, DELIMITEDLIST_ERROR_USAGE);

			// get required params
			string dsName = GetParamValue(PARAM_DSNAME, null);
			string xpath = GetParamValue(PARAM_XPATH, null);

			// get optional params
			string direction = GetParamValue("separator", ";");
			string space = GetParamValue("space", null);

			if (String.IsNullOrEmpty(direction))
				throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);

			if (!String.IsNullOrEmpty(space))
			{
				switch (space.ToLower())
				{
					case "before":
						direction = " " + direction;
						break;
					case "after":
						direction += " ";
						break;
					case "both":
						direction = " " + direction + " ";
						break;
					case "delimiter":
						direction = " ";
						break;
					default:
						throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);
				}
			}

			// logic
			XPathNodeIterator targetNodes = GetValidNodeSet(GetDataSource(dsName), xpath, ERROR_INVALID_XPATH);

			List<String> nodeValues = new List<string>();

			try
			{
				foreach (XPathNavigator node in targetNodes)
				{
					nodeValues.Add(node.Value);
				}

				SetResult(String.Join(direction, nodeValues.ToArray()));
				SetSuccess(SUCCESS_TRUE);
			}
			catch
			{
				throw new RulesLibraryException(DELIMITEDLIST_ERROR);
			}
		}

		public static void CopyRichText()
		{
			string[] parameters = { "?dsnamesrc", "xpathsrc", "?dsnamedest", "xpathdest" };

			ValidateParameters(parameters, COPYRICHTEXT_ERROR_USAGE);

			//get params
			string dsnamesrc = GetParamValue("dsnamesrc", null);
			string xpathsrc = GetParamValue("xpathsrc", null);
			string dsnamedest = GetParamValue("dsnamedest", null);
			string xpathdest = GetParamValue("xpathdest", null);

			XPathNavigator dataSourceSrc = GetDataSource(dsnamesrc);
			XPathNavigator dataSourceDest = GetDataSource(dsnamedest);
			XPathNavigator target = GetValidNode(dataSourceSrc, xpathsrc, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_SOURCE_NODE);
			XPathNavigator dest = GetValidNode(dataSourceDest, xpathdest, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_DESTINATION_NODE);
			try
			{
				if (string.IsNullOrEmpty(target.InnerXml))
				{
					dest.SetValue(string.Empty);
				}
				else
				{
					dest.InnerXml = target.InnerXml;
					MakeNonEmptySpanNodes(dest);
				}
			}
			catch (Exception ex)
			{
				throw new RulesLibraryException(COPYRICHTEXT_ERROR_FAILED_TO_COPY, ex);
			}
			SetSuccess(SUCCESS_TRUE);
		}

		static void MakeNonEmptySpanNodes(XPathNavigator nav)
		{
			// When the RTF copy/paste targetting the hidden tab as source, the span nodes are getting removed completely, thereby changing the true structure of the formatted text
			// Its a quick fix - what is proposed is to just add an empty character to empty span nodes
			// However deeper look is required to address this issue - important to see if this issue is Client/Forminfo.dll specific only or could happen at the 
			// application level
			XPathNodeIterator iter = nav.SelectDescendants("span", XHTML_NAMESPACE_URI, false);
			while (iter.MoveNext())
			{
				XPathNavigator node = iter.Current;
				if (node.IsEmptyElement)
				{
					node.SetValue("");
				}
			}
		}

		public static void Decrypt()
		{
			string[] parameters = { PARAM_XPATH, "?dsnamepass", "pass", "?clear" };

			//validation
			ValidateParameters(parameters, DECRYPT_ERROR_USAGE);

			//get params
			string xpath = GetParamValue(PARAM_XPATH, null);
			string dsnamepass = GetParamValue("dsnamepass", null);
			string pass = GetParamValue("pass", null);
			bool clear = GetBoolParamValue(LISTDIRECTORY_PARAM_CLEAR, true);

			//logic
			XPathNavigator passResult = GetPassword(dsnamepass, pass, "Cannot locate password. Please check command and retry.");

			XPathNodeIterator toBeDecrypted = GetValidNodeSet(FormHost.CreateNavigator(), xpath, ERROR_INVALID_XPATH);
			foreach (XPathNavigator target in toBeDecrypted)
			{
				if (ValidToDecrypt(target, passResult.Value))
				{
					try
					{
						string encryptedData = target.Value;
						if (encryptedData.StartsWith(ENCRYPTED_PREFIX))
						{
							encryptedData = RemovePrefix(encryptedData, true);
							encryptedData = UnpadData(encryptedData);
						}
						string decryptedData = DecryptString(encryptedData, passResult.Value);
						if (Decrypted(decryptedData))
						{
							target.InnerXml = RemovePrefix(decryptedData, false);
							SetSuccess(SUCCESS_TRUE);
						}
						else
						{
							throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
						}
					}
					catch
					{
						throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
					}
				}
				else
				{
					// some optional status that it did not need decryption
					SetSuccess(SUCCESS_FALSE);
					SetError(ENCRYPT_ERROR_NOT_VALID);
				}
			}
			if (clear)
			{
				passResult.SetValue(string.Empty);
			}
		}

		private static bool Decrypted(string decryptedData)
		{
			bool success = false;
			if (decryptedData.StartsWith(DECRYPTED_PREFIX))
			{
				success = true;
			}
			return success;
		}

		private static string RemovePrefix(string data, bool encrypted)
		{
			// remove encrypted data prefix
			if (encrypted && data.StartsWith(ENCRYPTED_PREFIX))
			{
				data = data.Remove(0, ENCRYPTED_PREFIX.Length);
			}

			// remove decrypted data prefix
			if (!encrypted && data.StartsWith(DECRYPTED_PREFIX))
			{
				data = data.Remove(0, DECRYPTED_PREFIX.Length);
			}
			return data;
		}

		private static string UnpadData(string decryptedData)
		{
			// back the data out to the original length of the source string
			int unPad = decryptedData.Length % 4;
			if (unPad > 0)
			{
				decryptedData = decryptedData.Substring(0, decryptedData.Length - unPad);
			}
			return decryptedData;
		}

		private static bool ValidToDecrypt(XPathNavigator target, string password)
		{
			bool valid = false;
			if (target != null && !password.Equals(string.Empty) && !target.Value.Equals(string.Empty))
			{
				valid = true;
			}
			return valid;
		}

		private static string DecryptString(string InputText, string Password)
		{
			RijndaelManaged RijndaelCipher = new RijndaelManaged();
			byte[] EncryptedData = Convert.FromBase64String(InputText);
			byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

			ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

			MemoryStream memoryStream = new MemoryStream(EncryptedData);
			CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);

			byte[] PlainText = new byte[EncryptedData.Length];

			int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);

			memoryStream.Close();
			cryptoStream.Close();
			cryptoStream.Clear();

			string DecryptedData = Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);

			return DecryptedData;
		}

		public static void Encrypt()
		{
			string[] parameters = { PARAM_XPATH, "?dsnamepass", "pass", "?clear", "?pad" };

			//validation
			ValidateParameters(parameters, ENCRYPT_ERROR_USAGE);

			//get params
			string xpath = GetParamValue(PARAM_XPATH, null);
			string dsnamepass = GetParamValue("dsnamepass", null);
			string pass = GetParamValue("pass", null);
			bool clear = GetBoolParamValue(LISTDIRECTORY_PARAM_CLEAR, true);
			bool pad = GetBoolParamValue("pad", false);

			//logic
			XPathNavigator passResult = GetPassword(dsnamepass, pass, "Cannot locate password. Please check command and retry.");

			XPathNodeIterator toBeEncrypted = GetValidNodeSet(FormHost.CreateNavigator(), xpath, ERROR_INVALID_XPATH);
			foreach (XPathNavigator target in toBeEncrypted)
			{
				if (ValidToEncrypt(target, passResult.Value))
				{
					try
					{
						String encryptedData = EncryptString(AddPrefix(target.InnerXml, false), passResult.Value);
						if(pad){
							encryptedData = AddPrefix(encryptedData, true);
							encryptedData = PadData(encryptedData);
						}
						target.SetValue(encryptedData);
						SetSuccess(SUCCESS_TRUE);
					}
					catch
					{
						throw new RulesLibraryException(ENCRYPT_ERROR_FAILED_TO_ENCRYPT);
					}
				}
				else
				{
					// some optional status that it did not need encryption
					SetSuccess(SUCCESS_FALSE);
					SetError(ENCRYPT_ERROR_NOT_VALID);
				}
			}

			if (clear)
			{
				passResult.SetValue(string.Empty);
			}

		}

		private static bool ValidToEncrypt(XPathNavigator target, string password)
		{
			bool valid = false;
			if (target != null
				&& !target.Value.StartsWith(ENCRYPTED_PREFIX) 
			    && !password.Equals(string.Empty) 
			    && !target.Value.Equals(string.Empty))
			{
				valid = true;
			}
			return valid;
		}

		private static string AddPrefix(string data, bool encrypted)
		{
			// add encrypted data prefix if not already there
			if (encrypted && !data.StartsWith(ENCRYPTED_PREFIX)){
				data = ENCRYPTED_PREFIX + data;
			}
			
			// add decrypted data prefix if not already there
			if (!encrypted && !data.StartsWith(DECRYPTED_PREFIX)){
				data = DECRYPTED_PREFIX + data;
			}
			return data;
		}

		private static string PadData(string encryptedData){
			//Base64 requires padding with =
			//to pad the data to be a multiple of 4 characters
			int plusPad = encryptedData.Length % 4;
			if (plusPad > 0){
				encryptedData = encryptedData.PadRight(encryptedData.Length+(4-plusPad), '=');
			}
			return encryptedData;
		}

		private static string EncryptString(string InputText, string Password)
		{
			RijndaelManaged RijndaelCipher = new RijndaelManaged();

			byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);
			byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

			PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

			ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);
			cryptoStream.Write(PlainText, 0, PlainText.Length);
			cryptoStream.FlushFinalBlock();

			byte[] CipherBytes = memoryStream.ToArray();

			memoryStream.Close();
			cryptoStream.Close();

			string EncryptedData = Convert.ToBase64String(CipherBytes);
			cryptoStream.Clear();
			return EncryptedData;
		}
	}
}
