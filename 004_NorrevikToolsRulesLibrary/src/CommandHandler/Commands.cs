/*
 * Runs rule commands written as text into the form's rules data source and reports their outcome
 * back into that source. ExecuteCommand checks the version node, splits the command line into a
 * name and /key=value parameters held in shared static fields, then runs either a Commands object
 * (plugin first, then built-in class) or a static method picked by name. Each command checks its
 * parameter list, reads values from the shared dictionary, changes an XPathNavigator DOM (usually
 * inside DisableAutoUpdate) and reports through SetResult and SetSuccess. Exceptions become error
 * text, and history is appended and the command cleared afterwards. SetMemberVariables has to run
 * first, because every member reads Application, FormHost and domQRules, and CopyTable's recursion
 * shares the static isInside flag.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Microsoft.Office.InfoPath;
using System.IO;
using System.Security;
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// This class contains the commands offered by qRules - Insert, SetValue etc..
    /// </summary>
    public abstract partial class Commands
    {
        #region Insert

        /// <summary>
        /// Inserts nodes.
        /// </summary>
        public static void Insert()
        {
            // Names with a leading ? match values this method reads with a null default and
            // handles as absent; parent has no ? and is used below without a null check.
            string[] parameters = {
                "?dsname", PARAM_PARENT,
                "?child", "?before",
                "?xpathsrc", "?posn",
                "?count", "?firstparentonly"
            };
            ValidateParameters(parameters, INSERT_ERROR_USAGE);

            // Each lookup returns null when the parameter is absent, and later steps use that null
            // to pick defaults or derive one path from another.
            string dsname = GetParamValue(PARAM_DSNAME, null);
            string parent = GetParamValue(PARAM_PARENT, null);
            string child = GetParamValue(PARAM_CHILD, null);
            string before = GetParamValue("before", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string posn = GetParamValue("posn", null);
            string count = GetParamValue("count", null);
            // Defaults to true, so unless the caller turns it off only the first parent matched
            // receives the new nodes.
            bool firstOnly = GetBoolParamValue(INSERT_PARAM_FIRSTPARENTONLY, true);

            // At least one of child or xpathsrc is required, because each can be derived from the
            // other.
            if (child == null && xpathsrc == null)
            {
                throw new RulesLibraryException(INSERT_ERROR_MUST_SPECIFY_NODE);
            }
            // child is joined onto parent and is also evaluated relative to each parent node when
            // counting and positioning, so it has to be a relative path.
            if (child != null && child.StartsWith("/"))
            {
                throw new RulesLibraryException(INSERT_ERROR_CHILD_SLASH);
            }
            if (xpathsrc == null)
            {
                // Example: parent "/my:fields/my:group" and child "my:item" give
                // "/my:fields/my:group/my:item"; a parent already ending in "/" gets no second
                // slash.
                xpathsrc = parent + (parent.EndsWith("/") ? "" : "/") + child;
            }
            if (child == null)
            {
                // Example: xpathsrc "/my:fields/my:group/my:item" gives child "my:item"; with no
                // slash, LastIndexOf returns -1 and the whole string is used.
                child = xpathsrc.Substring(xpathsrc.LastIndexOf("/") + 1);
            }

            // dom is the live data source that receives the inserts, while the node to copy comes
            // from the template's sample data.
            XPathNavigator dom = GetDataSource(dsname);
            // Taking the template node from sample data means an inserted item starts from default
            // content even when the form holds no such item; xpathsrc is first adjusted for the
            // named data source by GetSampleData2dsXPath.
            XPathNavigator childNode = GetValidNode(GetSampleData(),
                GetSampleData2dsXPath(dsname, xpathsrc),
                "Failed to select the source node.");
            // Only acts when dsname is empty, giving the template node to Utilities.AddNils with
            // the form schema before any copy of it is made.
            AddNils(dsname, childNode);
			
            // Captured by the delegate below and summed over every parent processed, then read
            // after DisableAutoUpdate returns.
            int addedCount = 0;
            DisableAutoUpdate(
                delegate
                {
                    // parent is evaluated with the form namespace manager; if nothing matches, the
                    // loop body never runs and the count stays 0.
                    foreach (XPathNavigator parentNode in dom.Select(parent, FormHost.NamespaceManager))
                    {
                        addedCount += PerformInsertOuter(child, before, posn, count, parentNode, childNode);
                        if (firstOnly)
                        {
                            break;
                        }
                    }
                });

            // Result is the total number of nodes inserted across all parents handled.
            SetResult(addedCount.ToString());
            // Success is false only when nothing was added, for example when parent matched no
            // node.
            SetSuccess(addedCount == 0 ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Resolves before, posn and count for one parent, then hands the insert loop to
        /// PerformInsert. Example: posn "3" with two existing children becomes "last" (append),
        /// posn "0" or "-2" becomes position 1, and posn "abc" makes int.Parse throw, which is
        /// reported as an invalid position.
        /// </summary>
        private static int PerformInsertOuter(string child, string before, string posn, string count, XPathNavigator parentNode, XPathNavigator childNode)
        {
            XPathNavigator beforeNode = null;
            if (!string.IsNullOrEmpty(before))
            {
                // before is relative to the parent; if it matches nothing, beforeNode stays null
                // and appends go to the end of the parent.
                beforeNode = parentNode.SelectSingleNode(before, FormHost.NamespaceManager);
            }
            int position = 1;
            // A missing posn and "last" in any letter case both mean append; position keeps its
            // default of 1 and is not used in that mode.
            if (posn == null || posn.ToLower() == "last")
            {
                posn = "last";
            }
            else
            {
                // The try also covers the Select on child, so a child path that fails to evaluate
                // is reported as an invalid position too.
                try
                {
                    position = int.Parse(posn);
                    if (position <= 1)
                    {
                        position = 1;
                    }
                    else if (position > parentNode.Select(child, FormHost.NamespaceManager).Count)
                    {
                        // A position past the existing child count becomes an append, for example
                        // posn 5 when the parent holds two matching children.
                        posn = "last";
                    }
                }
                catch
                {
                    throw new RulesLibraryException(INSERT_ERROR_INVALID_POSITION);
                }
            }
            if (count == null)
            {
                // With no count given, one node is inserted per parent.
                count = "1";
            }
            int insertCount;
            // TryParse leaves 0 when parsing fails, so "abc", "0" and negative values all end in
            // the invalid-count error below.
            int.TryParse(count, out insertCount);
            if (insertCount <= 0)
            {
                throw new RulesLibraryException(INSERT_ERROR_INVALID_COUNT);
            }
            // The value returned is the number of nodes inserted under this one parent.
            int addedCount = PerformInsert(child, posn, parentNode, childNode, beforeNode, position, insertCount);
            return addedCount;
        }

        /// <summary>
        /// Only the main data source (null or empty dsname) is given nil handling; schema loading
        /// or nil-adding failures are swallowed, so the insert goes ahead with the node as it was.
        /// </summary>
        private static void AddNils(string dsname, XPathNavigator childNode)
        {
            if (string.IsNullOrEmpty(dsname))
            {
                try
                {
                    XmlSchemaSet schemas = TemplateUtility.LoadSchema(FormHost);
                    Utilities.AddNils(childNode, schemas);
                }
                catch  { /* Ignore exceptions while loading schemas */ }
            }
        }

        /// <summary>
        /// Each pass inserts a fresh clone, so the copies are separate nodes. In positional mode
        /// every copy goes before child[position], and the copy just inserted becomes that child,
        /// so count 3 at position 2 leaves three copies at positions 2 to 4 ahead of the old second
        /// child. In "last" mode with a before node, each copy goes directly before that same node,
        /// so the copies keep their insertion order.
        /// </summary>
        private static int PerformInsert(string child, string posn, XPathNavigator parentNode, XPathNavigator childNode, XPathNavigator beforeNode, int position, int insertCount)
        {
            int addedCount = 0;
            try
            {
                for (addedCount = 0; addedCount < insertCount; addedCount++)
                {
                    if (posn == "last")
                    {
                        if (beforeNode == null)
                        {
                            parentNode.AppendChild(Utilities.Clone(childNode));
                        }
                        else
                        {
                            beforeNode.InsertBefore(Utilities.Clone(childNode));
                        }
                    }
                    else
                    {
                        try
                        {
                            // When no child sits at that position (for example posn 1 under a
                            // parent with no such children), SelectSingleNode returns null and the
                            // call throws.
                            parentNode.SelectSingleNode(string.Format("{0}[{1}]", child, position), FormHost.NamespaceManager).InsertBefore(Utilities.Clone(childNode));
                        }
                        catch
                        {
                            // That failure switches to append mode and cancels this pass's
                            // increment, so the loop repeats the pass as an append and the
                            // requested count is still met.
                            posn = "last";
                            addedCount--;
                        }
                    }
                }
            }
            catch
            {
                // Any other failure, such as an append failing, is reported as a failed insert
                // instead of returning a count; nodes already inserted are not removed here.
                throw new RulesLibraryException(INSERT_ERROR_FAILED_TO_INSERT);
            }
            return addedCount;
        }

        #endregion Insert

        #region Isdirty

        /// <summary>
        /// Retrieve the value of the dirty attribute of the form.
        /// </summary>
        public static void IsDirty()
        {
            // IsDirty takes no parameters, so null is passed as its list.
            string[] parameters = null;
            ValidateParameters(parameters, ISDIRTY_ERROR_USAGE);

            // The flag's text becomes "true" or "false"; since that is never empty, the check
            // below sets Success to true in either case.
            string isDirty = FormHost.Dirty.ToString().ToLower();

            SetResult(isDirty);
            SetSuccess(isDirty.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion Isdirty

        #region IsNew

        /// <summary>
        /// Retrieve the value of the new attribute of the form.
        /// </summary>
        public static void IsNew()
        {
            string[] parameters = null;
            ValidateParameters(parameters, ISNEW_ERROR_USAGE);

            // Like IsDirty, the result is "true" or "false" and Success is set to true.
            string isNew = FormHost.New.ToString().ToLower();

            SetResult(isNew);
            SetSuccess(isNew.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion IsNew

        #region IsReadOnly

        /// <summary>
        /// Retrieve the value of the ReadOnly attribute of the form.
        /// </summary>
        public static void IsReadOnly()
        {
            string[] parameters = null;
            ValidateParameters(parameters, ISREADONLY_ERROR_USAGE);

            // Gives "true" or "false"; Success follows the same rule as IsDirty and IsNew.
            string isReadOnly = FormHost.ReadOnly.ToString().ToLower();

            SetResult(isReadOnly);
            SetSuccess(isReadOnly.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion IsReadOnly

        #region Replace
        /// <summary>
        /// Replaces a node's outer xml with another node's outer xml.
        /// </summary>
        public static void Replace()
        {
            // Source and destination can sit in different data sources; only the two XPath values
            // lack the ? marker.
            string[] parameters = {
                "?dsnamesrc", "xpathsrc",
                "?dsnamedest", "xpathdest",
                "?nsredef"
            };
            ValidateParameters(parameters, REPLACE_ERROR_USAGE);

            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string dsnamedest = GetParamValue("dsnamedest", null);
            string xpathdest = GetParamValue("xpathdest", null);
            string nsredef = GetParamValue("nsredef", null);

            XPathNavigator dom = GetDataSource(dsnamesrc);
            XPathNavigator dest = GetDataSource(dsnamedest);
            // Both paths must select a node, and each failure has its own message.
            XPathNavigator sourceNode = GetValidNode(dom, xpathsrc,
                "Failed to select the source node.");
            XPathNavigator destNode = GetValidNode(dest, xpathdest,
                "Failed to select the destination node.");

            XmlNamespaceManager m = new XmlNamespaceManager(sourceNode.NameTable);
            // nsredef is a semicolon-separated list whose entries are either "p" or "src:dest".
            // For each one, the declaration xmlns:src="..." in the source's serialized XML is
            // rewritten to hold the URI that the destination node resolves for the dest prefix,
            // while the src prefix name stays. Example: "my:d" replaces the URI of my with the
            // destination's URI for d.
            if (nsredef != null)
            {
                try
                {
                    string openingTag = sourceNode.OuterXml;
                    string[] nsList = nsredef.Split(';');
                    foreach (string ns in nsList)
                    {
                        string srcPrefix = ns;
                        string destPrefix = ns;
                        if (ns.Contains(":"))
                        {
                            string[] list = ns.Split(':');
                            srcPrefix = list[0];
                            destPrefix = list[1];
                        }
                        // The match needs exactly one leading space and double quotes, and
                        // string.Replace changes every copy of that declaration in the serialized
                        // XML, not only the outer tag.
                        string find = string.Format(" xmlns:{0}=\"{1}\"", srcPrefix, sourceNode.LookupNamespace(srcPrefix));
                        string replace = string.Format(" xmlns:{0}=\"{1}\"", srcPrefix, destNode.LookupNamespace(destPrefix));
                        openingTag = openingTag.Replace(find, replace);
                    }
                    XmlDocument doc = new XmlDocument();
                    // The rewritten text is parsed into a standalone document; sourceNode now
                    // points at that document, and its OuterXml still yields the rewritten
                    // element.
                    doc.LoadXml(openingTag);
                    sourceNode = doc.CreateNavigator();
                }
                catch
                {
                    // Failures while splitting, looking up or parsing all surface as this one
                    // namespace error.
                    throw new RulesLibraryException(REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES);
                }
            }
            DisableAutoUpdate(
                delegate
                {
                    string str = sourceNode.OuterXml;
                    // The destination is replaced by a serialized copy of the source, and the
                    // source node is left in place, so Replace copies instead of moving.
                    destNode.ReplaceSelf(str);
                });

            SetSuccess(SUCCESS_TRUE);
        }
        #endregion Replace

        #region SetDirty

        /// <summary>
        /// Set the value of the dirty attribute of the form.
        /// </summary>
        public static void SetDirty()
        {
            // SetDirty accepts only the dirty parameter.
            string[] parameters = { "dirty" };
            ValidateParameters(parameters, SETDIRTY_ERROR_USAGE);

            bool dirty = GetBoolParamValue("dirty", false);
        	
            // The form's dirty flag is overwritten with the parsed value, and Success is set true
            // whenever this point is reached.
            FormHost.Dirty = dirty;

            SetSuccess(SUCCESS_TRUE);
        }
        #endregion SetDirty

        #region SetValue
        /// <summary>
        /// Set the value of a node
        /// </summary>
        public static void SetValue()
        {
            // value, blank and nil are each optional here, but the check below needs at least one
            // of them.
            string[] parameters = {
                "?dsname", PARAM_XPATH, "?value",
                "?blank", "?nil"
            };
            ValidateParameters(parameters, SETVALUE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string xpath = GetParamValue(PARAM_XPATH, null);
            string value = GetParamValue(PARAM_VALUE, null);
            bool blank = GetBoolParamValue("blank", false);
            bool nil = GetBoolParamValue("nil", false);

            // Example: giving only "/xpath=/my:a" fails here, while "/xpath=/my:a /blank=true"
            // passes and writes an empty string.
            if (value == null && blank == false && nil == false)
            {
                throw new RulesLibraryException(SETVALUE_ERROR_NO_VALUE_SPECIFIED);
            }

            if (blank)
            {
                // blank beats value, so "/value=x /blank=true" writes an empty string.
                value = string.Empty;
            }

            // Every node the XPath matches is updated, not just the first.
            XPathNodeIterator nodes = GetValidNodeSet(GetDataSource(dsname), xpath, ERROR_INVALID_XPATH);
            try
            {
                foreach (XPathNavigator node in nodes)
                {
                    // nil is checked per node ahead of value, so with nil true every matched node
                    // is nilled whatever value or blank say.
                    if (nil)
                    {
                        SetNil(node);
                    }
                    else
                    {
                        SetNodeValue(node, value);
                    }
                }
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // Any failure on any node becomes this error; nodes updated before the failure
                // keep their new values, because nothing here restores them.
                throw new RulesLibraryException(SETVALUE_ERROR_FAILED_TO_SET_VALUE);
            }
        }
        #endregion SetValue
        
        #region ValidateUser
        /// <summary>
        /// This function is not avaible for Browser forms
        /// </summary>
        private static void ValidateUser()
        {
            // Always throws, so the ValidateUser name in RunCommand gives callers a clear message
            // instead of the generic invalid-command error.
            throw new RulesLibraryException("ValidateUser is not available for Browser forms");
        }
        #endregion ValidateUser
        
        #region protected

        /// <summary>
        /// Change a Base64 value into its filename/extension/size/file components.
        /// </summary>
        /// <param name="base64Value">The base64 encoded value.</param>
        /// <param name="fileName">The original filename.</param>
        /// <param name="fileExtension">The extension of the original file.</param>
        /// <param name="fileSize">The size of the original file.</param>
        /// <param name="file">The original file.</param>
        protected static void GetBase64Values(string base64Value, out string fileName, out string fileExtension, out Int32 fileSize, out byte[] file)
        {
            // Get the first few characters to identify the type of file
            // This isn't the best way to do this, but InfoPath uses it, so it's ok...
            string signature = Regex.Match(base64Value, @"(?<=^\s*)\S{1,4}").Value;

            // Attachment, therefore pass on the embedded filename, file extension and file contents
            if (signature == BASE64_SIGNATURE_ATTACHMENT)
            {
                // Attachment layout as read below: 16 leading bytes, a little-endian UInt32 file
                // size, a UInt32 name length in UTF-16 characters, the name, then the file bytes.
                byte[] decoded = Convert.FromBase64String(base64Value);
                using (MemoryStream stream = new MemoryStream(decoded))
                {
                    BinaryReader inputStream = new BinaryReader(stream);
                    // The first 16 bytes are read past so the stream is positioned at the size
                    // field.
                    byte[] other = new byte[16];
                    other = inputStream.ReadBytes(other.Length);
                    fileSize = (int)inputStream.ReadUInt32();
                    // The stored length counts UTF-16 characters, so doubling it gives bytes; a
                    // name stored as 6 characters means 12 bytes.
                    int i = (int)inputStream.ReadUInt32() * 2;
                    byte[] nameBytes = inputStream.ReadBytes(i);
                    // The last two bytes (one UTF-16 character) are dropped; with 12 bytes, 10 are
                    // decoded, giving "a.txt" for a 6-character stored name.
                    fileName = System.Text.Encoding.Unicode.GetString(nameBytes, 0, i - 2);
                    int index = fileName.LastIndexOf('.');
                    // The extension is the text after the last dot, without the dot; "report.pdf"
                    // gives "pdf", and a name with no dot or only a leading dot, like ".profile",
                    // gives an empty string.
                    fileExtension = index > 0 ? fileName.Substring(index + 1) : string.Empty;
                    // BinaryReader.ReadBytes returns fewer bytes than asked if the stream ends
                    // early, so file can be shorter than fileSize.
                    file = inputStream.ReadBytes(fileSize);
                }
            }
            else // Picture, therefore generate a filename based on the type of picture and generate the extension
            {
                switch (signature)
                {
                    case BASE64_SIGNATURE_GIF:
                        fileExtension = ".gif";
                        break;
                    case BASE64_SIGNATURE_JPG:
                        fileExtension = ".jpg";
                        break;
                    case BASE64_SIGNATURE_PNG:
                        fileExtension = ".png";
                        break;
                    default:
                        // Any signature other than the three listed is treated as a bitmap.
                        fileExtension = ".bmp";
                        break;
                }

                // Pictures don't have filenames, so just use a standard one
                fileName = BASE64_PICTURE_FILENAME + fileExtension;
                // For pictures the whole decoded value is the file, and its length is the size.
                file = Convert.FromBase64String(base64Value);
                fileSize = file.Length;
            }
        }

        /// <summary>
        /// Retrieve the URI that the browser form was opened with.
        /// </summary>
        protected static string OpenedUri
        {
            get
            {
                // The as cast yields null when the stored value is not a string.
                return FormHost.FormState[QRULES_OPENED_URI_KEY] as string;
            }
        }

        /// <summary>
        /// Checks if the InputParameters were properly loaded by this form. Browser forms pass input in from
        /// LoadForm. Since the parameters are passed in from the url, if any of them contained an '&' the URL was cut
        /// off at the '&'.
        /// </summary>
        protected static bool InputParametersLoaded
        {
            get
            {
                // True only when the input parameters entry holds a non-null value.
                return (FormHost.FormState[QRULES_INPUT_PARAMS_KEY] != null);
            }
        }
		#endregion
		#region Internal

        /// <summary>
        /// Set the member variables that contain the dom and the IFA.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="formHost"></param>
        /// <param name="commandsNavigator"></param>
        internal static void SetMemberVariables(Microsoft.Office.InfoPath.Application application,
            Microsoft.Office.InfoPath.XmlFormHostItem formHost, XPathNavigator commandsNavigator)
        {
            // These statics are read by every command and by ExecuteCommand, so this must run
            // before any of them.
            Application = application;
            FormHost = formHost;
            domQRules = commandsNavigator;
        }

        /// <summary>
        /// Open the sample data of the current template.
        /// </summary>
        /// <returns></returns>
        protected static XPathNavigator GetSampleData()
        {
            // A new document is built on each call, so templates cloned from it stay independent
            // of the live form and of each other.
            XmlDocument dom = new XmlDocument();
            // A null resolver stops the loader from fetching external resources such as DTDs while
            // reading the sample data.
            dom.XmlResolver = null;
            // The package stream is disposed once loading ends; the returned navigator reads the
            // in-memory copy.
            using (Stream sampleStream = FormHost.Template.OpenFileFromPackage("sampledata.xml"))
            {
                dom.Load(sampleStream);
            }

            return dom.CreateNavigator();
        }

        /// <summary>
        /// Execute the command stored in //my:qRules/my:Command.
        /// </summary>
        internal static void ExecuteCommand()
        {
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_VERSION_XPATH);
            // On a version mismatch an error is written and the method returns before the try, so
            // no history is recorded and the command is not cleared.
            if (node == null || node.Value != QRULES_VERSION)
            {
                SetError(string.Format(
                    COMMANDS_ERROR_WRONG_QRULES_VERSION,
                    node == null ? string.Empty : node.Value,
                    QRULES_VERSION));
                return;
            }

            XPathNavigator navigator = GetValidNode(domQRules, QRULES_COMMAND_XPATH, COMMANDS_ERROR_NO_SUCH_COMMAND);

            string commandline = navigator.Value;
            // An empty command does nothing and leaves no history entry.
            if (commandline.Length == 0)
            {
                return ; // don't do anything if there's no command  (ie. this is first execution of form for this rule)
            }

            // A command starting with '#' is skipped without history and is left in place, not
            // cleared.
            if (commandline.Length >= 1 && commandline[0] == '#')
            {
                return; // Commented out command
            }

            try
            {
                // Fills g_Command and g_Parameter; then result, error and success are reset so
                // outputs of the previous command do not carry over.
                SplitCommandLine(commandline);
                SetResult("");
                ClearError();
                SetSuccess("");
                // Class-based commands, plugins first and then built-ins, win over the static
                // switch, so a plugin registered under a name in RunCommand's switch would be run
                // instead.
                Commands command = GetCommand(g_Command);
                if (command != null)
                {
                    RunCommand(command);
                }
                else
                {
                    RunCommand(g_Command);
                }

                // When any parameters were given, the outcome may be routed to resultds/resultpath
                // through SetDestinationNode, with an error text that adds
                // ERROR_RESULT_RETURNED_ONLY_TO_RESULT_NODE.
                if (g_Parameter != null)
                {
                    string dsname = GetParamValue(PARAM_RESULTDS, null);
                    string xpath = GetParamValue(PARAM_RESULTPATH, null);
                    SetDestinationNode(dsname, xpath, string.Format("{0} {1}", "Failed to select the destination node.", ERROR_RESULT_RETURNED_ONLY_TO_RESULT_NODE));
                }
            }
            catch (RulesLibraryException rlex)
            {
                // Library errors report their message along with every inner exception's message.
                SetError(rlex, GetExceptionMessageText(rlex));
                SetSuccess(SUCCESS_FALSE);
            }
            catch (SecurityException se)
            {
                // Security failures get guidance text plus the full exception text.
                SetError(se, GenerateSecurityError(se)); ;
                SetSuccess(SUCCESS_FALSE);
            }
            catch (Exception ex)
            {
                // Any other exception is reported with the command name, formatted arguments,
                // message and stack trace.
                SetError(
                    string.Format(COMMANDS_ERROR_ACTION,
                    g_Command,
                    GetArgumentList(g_Parameter),
                    ex.Message,
                    ex.StackTrace)
                    );
                SetSuccess(SUCCESS_FALSE);
            }
            finally
            {
                // Runs on every path once the try is entered, including failures, so each executed
                // command is logged and then cleared.
                PopulateHistory(commandline);
                ClearCommand();
            }
        }

        /// <summary>
        /// Construct an appropriate error message to the user / developer if we get a security exception in code.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns></returns>
        protected static string GenerateSecurityError(Exception e)
        {
            // Fills COMMANDS_ERROR_ACTION_SIMPLE with the command, its arguments and a trust hint,
            // then appends the exception's full ToString text on a new line.
            string err = string.Format(
                COMMANDS_ERROR_ACTION_SIMPLE,
                g_Command,
                GetArgumentList(g_Parameter),
                "Please check security requirements for this command. It may require the form to be full trust or deployed by an administrator.");
            err += Environment.NewLine + e.ToString();
            return err;
        }

        /// <summary>
        /// Update the node with the information about this command.
        /// </summary>
        /// <param name="commandline"></param>
        internal static void PopulateHistory(string commandline)
        {
            // Only writes when the history node exists; each call appends one History element
            // holding the command text, the last result and the current Success and Error values.
            XPathNavigator historyNode = domQRules.SelectSingleNode(QRULES_EXECUTION_HISTORY_XPATH);
            if (historyNode != null)
            {
                using (XmlWriter newNode = historyNode.AppendChild())
                {
                    newNode.WriteStartElement("History");
                    newNode.WriteElementString("Command", commandline);
                    newNode.WriteElementString("Result", g_LastResult);
                    newNode.WriteElementString("Success", domQRules.SelectSingleNode(QRULES_SUCCESS_XPATH).Value);
                    newNode.WriteElementString("Error", domQRules.SelectSingleNode(QRULES_ERROR_XPATH).Value);
                    newNode.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Concatenate the text of the exception message and all inner exceptions, helps with future debugging help.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        internal static string GetExceptionMessageText(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }
            // Recursion ends on a null inner exception, so every message is followed by NEWLINE;
            // outer "A" with inner "B" gives "A", NEWLINE, "B", NEWLINE.
            return e.Message + NEWLINE + GetExceptionMessageText(e.InnerException);
        }

        /// <summary>
        /// Checks if the given command is has been declared by qRules - if such a command exists, we return it.
        /// </summary>
        /// <param name="commandName"></param>
        /// <returns></returns>
        static Commands GetCommand(string commandName)
        {
            // Plugin commands are looked up first and hide any built-in class of the same name.
            Commands command = GetCommandFromPlugin(commandName);
            return command ?? GetBuiltInCommand(commandName);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and each call creates a new instance.
        /// "IsDestReachable" maps to IsDestinationReachable, and "RegisterPluginAssembly" is
        /// another name for LoadPlugin. Unknown names return null, which sends ExecuteCommand to
        /// the static switch in RunCommand.
        /// </summary>
        private static Commands GetBuiltInCommand(string commandName)
        {
            switch (commandName)
            {
                case "Abs": return new Abs();
                case "Acos": return new Acos();
                case "Asin": return new Asin();
                case "Atan": return new Atan();
                case "AlterImage": return new AlterImage();
                case "AssignDocument": return new AssignDocument();
                case "ConvertTimeZone": return new ConvertTimeZone();
                case "Copy": return new Copy();
                case "Cos": return new Cos();
                case "CreateDirectory": return new CreateDirectory();
                case "CreateSharePointFolder": return new CreateSharePointFolder();
                case "DateAdd": return new DateAdd();
                case "DateDiff": return new DateDiff();
                case "DecodeBase64": return new DecodeBase64();
                case "Encode": return new Encode();
                case "EncodeBase64": return new EncodeBase64();
                case "ExportView": return new ExportView();
                case "FilteredBcsCount": return new FilteredBcsCount();
                case "FormatNumber": return new FormatNumber();
                case "GetConnectionUrl": return new GetConnectionUrl();
                case "GetErrors": return new GetErrors();
                case "GetFile": return new GetFile();
                case "GetFormProperty": return new GetFormProperty();
                case "GetInputParameter": return new GetInputParameter();
                case "GetListGuid": return new GetListGuid();
                case "GetTimeZone": return new GetTimeZone();
                case "GetValue": return new GetValue();
                case "GetViewInfo": return new GetViewInfo();
                case "GetXml": return new GetXml();
                case "IsDestReachable": return new IsDestinationReachable();
                case "JsonToXml": return new JsonToXml();
                case "ListInputParameters": return new ListInputParameters();
                case "LoadPlugin": return new LoadPlugin();
                case "LookupDns": return new LookupDns();
                case "MakeRequest": return new CommandCode.DataConnection.MakeRequest();
                case "Move": return new Move();
                case "OpenForm": return new OpenForm();
                case "RefreshSharePointListItems": return new RefreshSharePointListItems();
                case "RegisterPluginAssembly": return new LoadPlugin();
                case "RenderForm": return new RenderForm();
                case "ReplaceString": return new ReplaceString();
                case "Save": return new Save();
                case "SaveToDbxl": return new SaveToDbxl();
                case "SaveToPath": return new SaveToPath();
                case "SendEmail": return new SendEmail();
                case "SetAutoUpdate": return new SetAutoUpdate();
                case "SetDefaultView": return new SetDefaultView();
                case "SetXml": return new SetXml();
                case "ShowDialog": return new ShowDialog();
                case "Sin": return new Sin();
                case "SubmitToSharePoint": return new SubmitToSharePoint();
                case "SubmitToSharePointList": return new SubmitToSharePointList();
                case "SwapDomWithDocument": return new SwapDomWithDocument();
                case "Tan": return new Tan();
                case "Transform": return new Transform();
                case "XmlToJson": return new XmlToJson();
                default: return null;
            }
        }

        /// <summary>
        /// Run a specific command.
        /// </summary>
        /// <param name="commandName"></param>
        static void RunCommand(string commandName)
        {
            // Case-sensitive dispatch to static command methods. CopyTable and MoveTable share one
            // method and differ only by the isMove flag. Any unmatched name throws
            // COMMANDS_ERROR_INVALID_COMMAND with the command name.
            switch (commandName)
            {
                case "Atan2": Atan2(); break;
                case "AttachToSharePointList": AttachToSharePointList(); break;
                case "BigMul": BigMul(); break;
                case "Ceiling": Ceiling(); break;
                case "ChangeConnectionUrl": ChangeConnectionUrl(); break;
                case "ChangeSubmitUrl": ChangeSubmitUrl(); break;
                case "ClearErrors": ClearErrors(); break;
                case "CompareStrings": CompareStrings(); break;
                case "CopyRichText": CopyRichText(); break;
                case "CopyTable": CopyTable(false); break;
                case "Cosh": Cosh(); break;
                case "Ddb": Ddb(); break;
                case "DelimitedList": DelimitedList(); break;
                case "Decrypt": Decrypt(); break;
                case "Delete": Delete(); break;
                case "DeleteFile": DeleteFile(); break;
                case "DeleteFromSharePoint": DeleteFromSharePoint(); break;
                case "DivRem": DivRem(); break;
                case "Encrypt": Encrypt(); break;
                case "ExecuteAction": ExecuteAction(); break;
                case "ExecuteSqlQuery": ExecuteSqlQuery(); break;
                case "Exp": Exp(); break;
                case "FilterOwssvr": FilterOwssvr(); break;
                case "Floor": Floor(); break;
                case "FormatDate": FormatDate(); break;
                case "Fv": Fv(); break;
                case "GenerateGuid": GenerateGuid(); break;
                case "GenerateRandomNumber": GenerateRandomNumber(); break;
                case "GetAttachmentAttribute": GetAttachmentAttribute(); break;
                case "GetDayOfYear": GetDayOfYear(); break;
                case "GetEnvironment": GetEnvironment(); break;
                case "GetErrorCount": GetErrorCount(); break;
                case "GetFileName": GetFileName(); break;
                case "GetFullDateTime": GetFullDateTime(); break;
                case "GetIndex": GetIndex(); break;
                case "GetUserName": GetUserName(); break;
                case "GetUserProfileByName": GetUserProfileByName(); break;
                case "GetTermSetIds": GetTermSetIds(); break;
                case "GetTermPath": GetTermPath(); break;
                case "GetTermSets": GetTermSets(); break;
                case "GetTermsByLabel": GetTermsByLabel(); break;
                case "GetWeekDay": GetWeekDay(); break;
                case "Insert": Insert(); break;
                case "InsertPi": InsertPi(); break;
                case "IsDirty": IsDirty(); break;
                case "IsNew": IsNew(); break;
                case "Ipmt": Ipmt(); break;
                case "Irr": Irr(); break;
                case "IsReadOnly": IsReadOnly(); break;
                case "ListDirectory": ListDirectory(); break;
                case "Log": Log(); break;
                case "Mirr": Mirr(); break;
                case "ModifySqlQuery": ModifySqlQuery(); break;
                case "MoveTable": CopyTable(true); break;
                case "Nper": Nper(); break;
                case "Npv": Npv(); break;
                case "OpenUrlInBrowser": OpenUrlInBrowser(); break;
                case "PadString": PadString(); break;
                case "Pmt": Pmt(); break;
                case "Pow": Pow(); break;
                case "Ppmt": Ppmt(); break;
                case "Print": Print(); break;
                case "Pv": Pv(); break;
                case "QueryData": QueryData(); break;
                case "Rate": Rate(); break;
                case RELINK_COMMAND_NAME: RelinkDocument(); break;
                case "RemoveDbxlPi": RemoveDbxlPi(); break;
                case "RemovePi": RemovePi(); break;
                case "RemoveFromString": RemoveFromString(); break;
                case "Replace": Replace(); break;
                case "ResetDbxlVersion": ResetDbxlVersion(); break;
                case "Round": Round(); break;
                case "SaveToSharePoint": SaveToSharePoint(); break;
                case "SubmitAsUser": SubmitAsUser(); break;
                case "SetCaption": SetCaption(); break;
                case "SetDirty": SetDirty(); break;
                case "SetFocus": SetFocus(); break;
                case "SetSave": SetSave(); break;
                case "SetCase": SetCase(); break;
                case "SetValue": SetValue(); break;
                case "Sinh": Sinh(); break;
                case "Sln": Sln(); break;
                case "SortTable": SortTable(); break;
                case "Sqrt": Sqrt(); break;
                case "SubmitToDbxl": SubmitToDbxl(); break;
                case "Syd": Syd(); break;
                case "Tanh": Tanh(); break;
                case "TrimString": TrimString(); break;
                case "ValidateUser": ValidateUser(); break;
                default: throw new RulesLibraryException(COMMANDS_ERROR_INVALID_COMMAND, g_Command);
            }
        }

        /// <summary>
        /// Format the arguments so they're intelligble to the user. 
        /// </summary>
        /// <param name="arguments">The command argments.</param>
        /// <returns></returns>
        static string GetArgumentList(Dictionary<string, string> arguments)
        {
            // Returns "None" for no arguments; otherwise each pair goes on its own line with two
            // spaces in front, so {xpath: /my:a} gives "  xpath: /my:a" and a newline.
            if (arguments == null || arguments.Count == 0)
            {
                return "None";
            }

            StringBuilder output = new StringBuilder();
            foreach (KeyValuePair<string, string> item in arguments)
            {
                output.AppendFormat("  {0}: {1}{2}", item.Key, item.Value, Environment.NewLine);
            }

            return output.ToString();
        }

        /// <summary>
        /// Split a command line into the command name and the list of parameters.
        /// </summary>
        /// <param name="commandline">The text of the command line.</param>
        static void SplitCommandLine(string commandline)
        {
            // The state is reset first, so a parse failure cannot leave the previous command's
            // name or parameters behind.
            g_Command = ""; g_Parameter = null;
            // The leading word characters form the command name and everything after them, leading
            // space included, forms Params; Singleline lets values span lines. Example: "SetValue
            // /xpath=/my:a /value=1 2" gives "SetValue" and " /xpath=/my:a /value=1 2".
            Regex rex = new Regex("^(?<Command>\\w+)(?<Params>.+)?$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match m = rex.Match(commandline);
            if (!m.Success)
            {
                throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_COMMAND);
            }
            g_Command = m.Groups["Command"].ToString();
            string parms = m.Groups["Params"].ToString();
            if (parms != "")
            {
                // Finds where each parameter starts: a whitespace character, a slash, an
                // alphanumeric key with an optional -xpath or -dsname suffix, then "=".
                rex = new Regex("(\\s/[a-z0-9]+(?:-xpath|-dsname)?=)", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
                MatchCollection raw = rex.Matches(parms);
                // Params that hold no key=value start at all, such as " foo", are rejected.
                if (raw.Count == 0)
                {
                    throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_PARAMETER, parms);
                }
                rex = new Regex("^\\s/(?<Key>[a-z0-9]+(?:-xpath|-dsname)?)=(?<Value>.*)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
                g_Parameter = new Dictionary<string, string>();
                for (int i = 0; i < raw.Count; i++)
                {
                    // Each segment runs from one start match to the next, so values may hold
                    // spaces and slashes; text before the first match is dropped. Example: "/a=1
                    // /b=2" gives a = "1 " (one space kept), since the next match takes only one
                    // whitespace character.
                    string s = (i == raw.Count - 1) ? parms.Substring(raw[i].Index) : parms.Substring(raw[i].Index, raw[i + 1].Index - raw[i].Index);
                    m = rex.Match(s);
                    if (m.Groups.Count != 3)
                    {
                        throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_PARAMETER, s);
                    }
                    // Dictionary.Add throws ArgumentException on a repeated key, such as two
                    // /value= entries, and that lands in ExecuteCommand's general catch.
                    g_Parameter.Add(m.Groups["Key"].ToString(), m.Groups["Value"].ToString());
                }
            }
        }

        /// <summary>
        /// Sets qRules/formProperties.
        /// </summary>
        internal static void SetFormProperties()
        {
            // All three nodes are looked up at once and each is handled on its own, so a missing
            // one records an error while the others are still set.
            XPathNavigator navigator = domQRules.SelectSingleNode(QRULES_FORM_URI_XPATH, FormHost.NamespaceManager);
            XPathNavigator navigatorNew = domQRules.SelectSingleNode(QRULES_FORM_ISNEW_XPATH, FormHost.NamespaceManager);
            XPathNavigator navigatorReadOnly = domQRules.SelectSingleNode(QRULES_FORM_ISREADONLY_XPATH, FormHost.NamespaceManager);
            if (navigator == null)
            {
                SetError("Node not found. Unable to set the value of the uri node, as it was not present.");
            }
            else
            {
                navigator.SetValue(FormUri);
            }
            if (navigatorNew == null)
            {
                SetError("Node not found. Unable to set the value of the isNew node, as it was not present.");
            }
            else
            {
                // The new and read-only flags are stored as "true" or "false".
                navigatorNew.SetValue(FormHost.New.ToString().ToLower());
            }
            if (navigatorReadOnly == null)
            {
                SetError("Node not found. Unable to set the value of the isReadOnly node, as it was not present.");
            }
            else
            {
                navigatorReadOnly.SetValue(FormHost.ReadOnly.ToString().ToLower());
            }
        }

        /// <summary>
        /// Sets qRules/finishedLoading = 'true'.
        /// </summary>
        internal static void FinishedLoading()
        {
            XPathNavigator navigator = domQRules.SelectSingleNode(QRULES_FINISHEDLOADING_XPATH, FormHost.NamespaceManager);
            if (navigator == null)
            {
                SetError("Node not found. Unable to set the value of the finishedLoading node, as it was not present.");
                return;
            }
            // Writes SUCCESS_TRUE into the node once it is found; a missing node only records an
            // error.
            navigator.SetValue(SUCCESS_TRUE);
        }
        #endregion Internal

        #region CopyTable

        /// <summary>
        /// Copy and/or move rows and/or tables around.
        /// </summary>
        public static void CopyTable(bool isMove)
        {
            // The descriptor puts "Move" or "Copy" into usage and error messages.
            string descriptor = isMove ? "Move" : "Copy";
            string[] possibleParameters = { 
                "?dsnamesrc", "tablesrc",
                "rowsrc", "?dsnamedest",
                "tabledest", "rowdest", "?empty", "?xpathdest"
            };
            ValidateParameters(possibleParameters,
                                    string.Format(COPYTABLE_ERROR_USAGE, descriptor, descriptor.ToLower()));

            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string tablesrc = GetParamValue("tablesrc", null);
            string rowsrc = GetParamValue("rowsrc", null);
            string dsnamedest = GetParamValue("dsnamedest", null);
            string tabledest = GetParamValue("tabledest", null);
            string rowdest = GetParamValue("rowdest", null);
            // Example: tabledest "/my:t" and rowdest "my:row" give "/my:t/my:row"; tabledest must
            // be given, since it is used here without a null check.
            string rowstr = tabledest + (tabledest.EndsWith("/") ? "" : "/") + rowdest;
            bool empty = GetBoolParamValue("empty", false);
            string xpathdest = GetParamValue("xpathdest", null);

            XPathNavigator dom = GetDataSource(dsnamesrc);
            XPathNavigator destDataSource = GetDataSource(dsnamedest);

            if (xpathdest == null)
            {
                //Attempt to suspect where values are going as a backup
                xpathdest = rowstr;
            }

            // Read source Table
            XPathNavigator tableNode = GetValidNode(dom, tablesrc,
                string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_TABLE, descriptor.ToLower()));
            // Read destination Tables
            XPathNodeIterator destTables = GetValidNodeSet(destDataSource, tabledest,
                string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_TABLE, descriptor.ToLower()));
            // Read source Row
            XPathNavigator rowNode = GetValidNode(tableNode, rowsrc,
                string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_ROW, descriptor.ToLower()));
            // Read destination Row
            XPathNavigator destRow = GetValidNode(
                GetSampleData(), GetSampleData2dsXPath(dsnamedest, xpathdest),
                string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_ROW, descriptor.ToLower()));

            // Counts rows appended over all destination tables, so 3 source rows copied into 2
            // matching tables give 6.
            int count = 0; // Count the number of rows copied
            DisableAutoUpdate(
                    delegate
                    {
                        // Source rows are gathered into a list before any change, so emptying or
                        // appending to the destinations does not change which rows are copied, and
                        // a move deletes exactly these rows.
                        List<XPathNavigator> sourceRows = new List<XPathNavigator>();
                        foreach (XPathNavigator row in tableNode.Select(rowsrc, FormHost.NamespaceManager))
                        {
                            sourceRows.Add(row.Clone());
                        }

                        foreach (XPathNavigator table in destTables)
                        {
                            if (empty)
                            {
                                // remove all the rows
                                XPathNavigator oldRow = table.SelectSingleNode(rowdest, FormHost.NamespaceManager);
                                // The first matching row is selected again after each deletion
                                // until none is left, which clears every rowdest child of this
                                // table.
                                while (oldRow != null)
                                {
                                    oldRow.DeleteSelf();
                                    oldRow = table.SelectSingleNode(rowdest, FormHost.NamespaceManager);
                                }
                            }

                            foreach (XPathNavigator row in sourceRows)
                            {
                                // Every copied row starts from a fresh clone of the sample-data
                                // template row, with nil handling for the main data source.
                                XPathNavigator newRow = Utilities.Clone(destRow);
                                AddNils(dsnamedest, newRow);
                                table.AppendChild(newRow);
                                // Reset so CopyRow treats the row as top level, and the appended
                                // row is then found as the last rowdest child of the table.
                                isInside = false;
                                CopyRow(row, table.SelectSingleNode(string.Format("{0}[last()]", rowdest), FormHost.NamespaceManager));
                                count++;
                            }
                        }

                        // Source rows are deleted only after every destination table has been
                        // filled.
                        if (isMove)
                        {
                            foreach (XPathNavigator row in sourceRows)
                            {
                                row.DeleteSelf();
                            }
                        }
                    });

            // Result is the number of rows appended, and Success is true once the work has
            // finished.
            SetResult(count.ToString());
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Uses the shared isInside flag. At the top level, inner XML is copied only when the row
        /// has direct text that is not whitespace; attributes are copied, then each child element
        /// is handled with isInside set. Inside, a child's whole inner XML and attributes are
        /// copied and the method returns, so recursion goes one level deep. Example: a row with
        /// children a and b copies a's and b's content into the destination children at the same
        /// positions.
        /// </summary>
        static void CopyRow(XPathNavigator srcNode, XPathNavigator destNode)
        {
            TestNodeStructure(srcNode, destNode, isInside);

            CopyElement(srcNode, destNode, isInside);
            CopyAttributes(srcNode, destNode);

            if (isInside)
                return;

            // now recursively copy rest of tree
            isInside = true;
            // Children are paired by position, not by name, so the source and destination rows
            // need their child elements in the same order.
            XPathNodeIterator children = srcNode.Select("*");
            for (int i = 1; i <= children.Count; i++)
            {
                XPathNavigator srcChildNode = srcNode.SelectSingleNode("*[position() = " + i + "]");
                XPathNavigator destChildNode = destNode.SelectSingleNode("*[position() = " + i + "]");
                CopyRow(srcChildNode, destChildNode);
            }
            // Reset so the next top-level row starts outside again.
            isInside = false;
        }

        static void CopyElement(XPathNavigator srcNode, XPathNavigator destNode, bool isInside)
        {
            // text() picks the first direct text node; a row like "<row> <a/></row>" has only
            // whitespace, so its content comes from recursion instead.
            XPathNavigator text = srcNode.SelectSingleNode("text()");
            // && binds before ||, so content is copied when the text is not whitespace, or always
            // when isInside is true.
            if (text != null && text.NodeType != XPathNodeType.Whitespace || isInside)
            {
                // copy contents of element to destination node
                SetNodeInnerXml(destNode, srcNode.InnerXml);
            }
        }

        #endregion CopyTable
    }
}
