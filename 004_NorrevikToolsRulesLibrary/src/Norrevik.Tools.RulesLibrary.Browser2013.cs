/*
 * Builds and sends SharePoint web-service requests for form rules, and models the mapping XML that
 * ties form nodes to list columns. CreateFolderHelper_WS creates a folder path one component at a
 * time through UpdateListItems CAML, and SharePointResult turns each reply's Result elements into
 * error code and text pairs. GetListGuid looks up a list's ID by title. SubmitToSharePoint sends a
 * data source through a file submit connection, optionally to another folder for that one call.
 * MappingSource, Mapping, MappingField and ListName read the mapping XML into a tree linked by
 * level and parent name, and the static namespace managers are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Creates the folder path in CreationInfo.Name through a web service connection, one
    /// UpdateListItems request per path component.
    /// </summary>
    internal class CreateFolderHelper_WS : CreateFolderHelper
    {
        /// <summary>
        /// Template request: FSObjType 1 on a New method makes the item a folder, and listName and
        /// BaseName are left empty for PrepareFolderCAML. Batch resets the default namespace to
        /// empty, so later XPath finds Batch, Method and Field without a prefix, while listName and
        /// updates need the s prefix.
        /// </summary>
        private const string CreateFolderCAML =
            @"
            <UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
              <listName />
              <updates>
                <Batch PreCalc='TRUE' xmlns=''>
                  <Method ID='1' Cmd='New'>
                    <Field Name='ID'>New</Field>
                    <Field Name='FSObjType'>1</Field>
                    <Field Name='BaseName' />
                  </Method>
                </Batch>
              </updates>
            </UpdateListItems>";

        /// <summary>
        /// IsOkFolderCode accepts this code as well as the zero code, so running over a path whose
        /// folders already exist does not throw.
        /// </summary>
        private const string FOLDER_EXISTS_CODE = "0x8107090d";

        /// <summary>
        /// Connection that EnsureFolder executes for every folder request.
        /// </summary>
        private WebServiceConnection WebService {get;set;}

        /// <summary>
        /// Shared by all instances; resolves the s prefix used in the listName, updates and Batch
        /// queries below.
        /// </summary>
        private static XmlNamespaceManager Manager = SharePointCommon.GetSoapManager();

        internal CreateFolderHelper_WS(
            ContentTypeCreationInfo creationInfo,
            WebServiceConnection webService)
                : base(creationInfo)
        {
            WebService = webService;
        }

        internal override void Create()
        {
            CreateFolderRec();
        }

        private void CreateFolderRec()
        {
            // RemoveEmptyEntries drops empty parts, so "a//b/" becomes ["a", "b"]; a name that is
            // empty or only slashes creates no folder at all.
            CreateFolderRec(
                "",
                CreationInfo.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// soFar holds the already-created prefix with a trailing slash. For "a/b/c" EnsureFolder
        /// is called with "a", then "a/b", then "a/b/c", so each parent exists before its child is
        /// requested.
        /// </summary>
        private void CreateFolderRec(string soFar, IList<string> remaining)
        {
            if (remaining.Any())
            {
                string curPath = soFar + remaining.First();
                // Only the last component, the target folder, may get the content type, and only
                // when CreateWithContentType is set; intermediate folders are created as plain
                // folders.
                bool useContentType =
                    remaining.Count() == 1 &&
                    CreateWithContentType;
                EnsureFolder(curPath, useContentType);
                // The rest of the list is copied one item shorter on each call, so recursion stops
                // when Any() finds it empty.
                CreateFolderRec(
                    curPath + "/",
                    remaining.Skip(1).ToList());
            }
        }

        /// <summary>
        /// Sends one request and inspects only the first Result in the reply; a reply with no
        /// Result element at all raises no error.
        /// </summary>
        private void EnsureFolder(string path, bool useContentType)
        {
            XmlDocument camlXml = MakeCreationCaml(path, useContentType);
            // Execute writes the reply into this navigator over a new empty document.
            XPathNavigator results = new XmlDocument().CreateNavigator();
            WebService.Execute(camlXml.CreateNavigator(), results, null);
            SharePointResult result = SharePointResult.GetResults(results).FirstOrDefault();

            // Check whether the return was ok or whether the folder already exists.
            if (result != null && !IsOkFolderCode(result.ErrorCode))
            {
                // Any code other than success or folder-exists stops the walk, so deeper
                // components of the path are not attempted.
                throw new RulesLibraryException(
                    string.Format(
                        "Failed to create folder '{0}': {1}",
                        path,
                        result.ErrorText));

            }
        }

        private XmlDocument MakeCreationCaml(string path, bool useContentType)
        {
            // Every call parses a fresh copy of the template, so changes for one folder never
            // carry into the next request.
            XmlDocument camlXml = CreateFolderCAML.ToXmlDocument();

            // Update the list updates to create the sub folder the we need to create.
            PrepareFolderCAML(CreationInfo.LibraryName, path, camlXml);

            // Prepare ContentType for the last component.
            if (useContentType)
                PrepareContentTypeCAML(camlXml);

            return camlXml;
        }

        private static void PrepareFolderCAML(string library, string path, XmlDocument input)
        {
            // The full relative path, such as "a/b", goes into BaseName, which places the new
            // folder at that depth inside the library.
            input.SelectSingleNode("/*/s:listName", Manager).InnerText = library;
            input.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'BaseName']", Manager).InnerText = path;
        }

        /// <summary>
        /// Turns the folder request into a content-typed one by swapping the FSObjType field for a
        /// field named by ContentTypeProperty whose value is CreationInfo.ContentType.
        /// </summary>
        private void PrepareContentTypeCAML(XmlDocument camlXml)
        {
            // Remove the FSObjType field.
            XmlNode node = camlXml.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'FSObjType']", Manager);
            // FSObjType is removed before the new field is appended, so the Method carries one of
            // the two fields, never both.
            node.ParentNode.RemoveChild(node);

            // Add a ContentType Field.
            using (XmlWriter writer = camlXml.SelectSingleNode("/*/s:updates/Batch/Method", Manager).CreateNavigator().AppendChild())
            {
                // AppendChild writes the new Field as the last child of Method; the element is
                // committed to the document when the writer is disposed.
                writer.WriteStartElement("Field");
                writer.WriteAttributeString("Name", ContentTypeProperty);
                writer.WriteValue(CreationInfo.ContentType);
                writer.WriteEndElement();
            }
        }

        private static bool IsOkFolderCode(string code)
        {
            // Both comparisons ignore case, so an upper-case reply such as "0x8107090D" also
            // counts as success.
            return
                code.EqualsIgnoreCase("0x00000000") ||
                code.EqualsIgnoreCase(FOLDER_EXISTS_CODE);
        }
    }
}


namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    /// <summary>
    /// A convenient class to hold the uploaded result from SharePoint.
    /// </summary>
    internal class ToMapNode
    {
        /// <summary>
        /// Holds a navigator together with a parent ID string; neither property has a default.
        /// </summary>
        internal string ParentId { get; set; }
        internal XPathNavigator Node { get; set; }
    }
}


namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// This class will return the GUID Id of a List value.
    /// To get this value, it will execute the data connection
    /// to the GetListCollection method of the Lists web service.
    /// </summary>
    internal class GetListGuid : CommandStarter
    {
        /// <summary>
        /// Both parameters are required; the description texts are the fields declared below.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
            {
                {PARAM_DSNAME, DsNameDesc},
                {PARAM_LIST_NAME, ListNameDesc},
            };
            }
        }

        protected override ICommandResult Execute()
        {
            string dsname = Commands.GetParamValue(PARAM_DSNAME);
            // The data connection is checked before the list name is read, so a bad connection
            // name fails before any lookup runs.
            Commands.VerifyDataConnectionExists(dsname);
            string listname = Commands.GetParamValue(PARAM_LIST_NAME);
            string guid = "";

            // The lookup runs inside Commands.TryAction with a failure message prefix; guid stays
            // "" unless GetGuidForListName assigns it.
            Commands.TryAction(() => GetGuidForListName(dsname, listname, out guid),
                "Failed to get GUID for list: ");

            return new CommandResult
            {
                Result = guid,
                Success = SuccessValue.True
            };
        }

        /// <summary>
        /// Parameter key for the list title, read in Execute.
        /// </summary>
        protected string PARAM_LIST_NAME = "listname";

        protected string DsNameDesc = "The data connection to the GetListCollection method of the Lists web service.";

        protected string ListNameDesc = "The name of the list to return the GUID for";

        internal void GetGuidForListName(
            string dsname,
            string listname,
            out string guid)
        {
            // A hard cast, so a connection of another type throws InvalidCastException here.
            WebServiceConnection conn = (WebServiceConnection)Commands.FormHost.DataConnections[dsname];
            string guidstring = string.Empty;

            // In browser mode the lookup goes through GetGuidForListNameIPFS; otherwise the
            // connection is executed and its returned data searched.
            if (Commands.UseBrowserAPIs())
            {
                guidstring = GetGuidForListNameIPFS(conn, listname);
            }
            else
            {
                conn.Execute();
                XPathNavigator lists = Commands.GetDataSource(dsname);

                // Matches an element named List in any namespace whose Title equals listname
                // exactly; ToXPathLiteral quotes the title so apostrophes or quotes in it cannot
                // break the expression.
                XPathNavigator listNameNode = Commands.GetValidNode(
                    lists,
                    string.Format("//*[local-name() = 'List'][@Title={0}]", ToXPathLiteral(listname)),
                    "Failed to find List node from GetListCollection data connection.");

                // The List element's ID attribute is returned as the GUID text.
                guidstring = Commands.GetValidNode(listNameNode, "@ID", "Failed to get GUID from List node.").Value;
            }

            guid = guidstring;
        }

        /// <summary>
        /// Builds an XPath string literal for any text. "abc" becomes 'abc', and "it's" becomes
        /// "it's" in double quotes. a'b"c holds both kinds of quote, so it becomes concat('a', "'",
        /// 'b"c'), which rebuilds the value piece by piece. Null becomes ''.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null) return "''";
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    internal class FilteredBcsCount : CommandStarter
    {
        private const string QUERY_XML = "queryxml";
        private const string QUERY_LIST = "list";
        private const string QUERY_SSAPPID = "ssappid";

        /// <summary>
        /// Query XML, site URL and list name are required; the secure store app ID is optional.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
            {
                {QUERY_XML, "View XML to use in query"},
                {PARAM_SITEURL, "Site for list"},
                {QUERY_LIST, "List name"},
            };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
            {
                {QUERY_SSAPPID, "SS App ID"},
            };
            }
        }

        protected override ICommandResult Execute()
        {
            string listname = Commands.GetParamValue(QUERY_LIST);
            string queryxml = Commands.GetParamValue(QUERY_XML);
            string siteurl = Commands.GetParamValue(PARAM_SITEURL);
            string ssappid = Commands.GetParamValue(QUERY_SSAPPID);
            int count = 0;

            // The count is filled by GetRowCount inside TryAction, then returned as its decimal
            // string with success set to True.
            Commands.TryAction(() => GetRowCount(listname, siteurl, queryxml, ssappid, out count),
                "Failed to get row count for list query: ");

            return new CommandResult
            {
                Result = count.ToString(),
                Success = SuccessValue.True
            };
        }

        internal void GetRowCount(string listname, string siteurl, string queryxml, string ssappid, out int count)
        {
            count = 0;
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    /// <summary>
    /// Implementation of the INodeWithId interface.
    /// </summary>
    internal class NodeWithId : INodeWithId
    {
        public string ID { get; set; }
        public XPathNavigator Node { get; set; }

        internal NodeWithId()
        {
            // ID starts as an empty string, not null, until a caller sets it.
            ID = string.Empty;
        }
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// This class represents the result of a single upload.
    /// </summary>
    internal class SharePointListUploadResult
    {
        /// <summary>
        /// Public field set directly by callers; no method here changes it.
        /// </summary>
        internal bool Success;
        private List<SharePointListUploadResultItem> m_items;

        /// <summary>
        /// Exposes the private list as IEnumerable, so items are added only through AddItem.
        /// </summary>
        internal IEnumerable<SharePointListUploadResultItem> Items
        {
            get { return m_items; }
        }

        internal SharePointListUploadResult()
        {
            m_items = new List<SharePointListUploadResultItem>();
        }

        internal void AddItem(string id, XPathNavigator node)
        {
            // Convenience overload that wraps the id and node in a new result item.
            AddItem(new SharePointListUploadResultItem
                        {
                            ID = id,
                            Node = node
                        });
        }

        internal void AddItem(SharePointListUploadResultItem item)
        {
            m_items.Add(item);
        }
    }

    internal class SharePointListUploadResultItem : INodeWithId
    {
        public string ID { get; set; }
        public XPathNavigator Node { get; set; }
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Composes all of the mappings together and allows easy searching for the top
    /// level mappings and for sub mappings based upon a mapping within its level and
    /// the parent mapping within the next level up.
    /// </summary>
    internal class MappingSource
    {
        #region Properties

        /// <summary>
        /// Level 0 mappings are kept here as well as in AllMappings; Add maintains both lists.
        /// </summary>
        internal List<Mapping> TopLevelMappings { get; set; }

        internal List<Mapping> AllMappings { get; set; }

        #endregion

        internal MappingSource()
        {
            TopLevelMappings = new List<Mapping>();
            AllMappings = new List<Mapping>();
        }

        /// <summary>
        /// A child is exactly one level deeper and names this mapping as Parent, ignoring case. For
        /// "Order" at level 0, a level 1 mapping with Parent "order" matches, but a level 2 one
        /// does not. The query runs again on each enumeration.
        /// </summary>
        internal IEnumerable<Mapping> GetChildMappings(Mapping mapping)
        {
            return AllMappings.Where(m =>
                m.Level == mapping.Level + 1 &&
                mapping.MappingName.Equals(m.Parent, StringComparison.InvariantCultureIgnoreCase));
        }

        #region Add Mappings

        internal void Add(XPathNavigator nav)
        {
            Mapping m = new Mapping(nav);
            AllMappings.Add(m);
            // A mapping with a missing or unreadable Level gets 0 and is also treated as top
            // level.
            if (m.Level == 0) TopLevelMappings.Add(m);
        }

        internal void AddRange(XPathNodeIterator nodes)
        {
            foreach (XPathNavigator nav in nodes)
            {
                Add(nav);
            }
        }

        internal static MappingSource FromNodes(XPathNodeIterator mappingNodes)
        {
            MappingSource source = new MappingSource();
            source.AddRange(mappingNodes);
            return source;
        }

        #endregion
    }

    /// <summary>
    /// This class holds the information from the mapping xml.
    /// </summary>
    internal class Mapping
    {
        /// <summary>
        /// Relative to the mapping node, without namespace prefixes, because it matches on
        /// local-name().
        /// </summary>
        internal const string PathLevel = "*[local-name() = 'Properties']/*[local-name() = 'Level']";

        private IEnumerable<MappingField> m_fields;
        /// <summary>
        /// One manager is shared by all Mapping instances; SelectNode passes it to every query made
        /// through that helper.
        /// </summary>
        private static XmlNamespaceManager m_namespaceManager;

        internal static XmlNamespaceManager NamespaceManager
        {
            get
            {
                return m_namespaceManager;
            }
            set
            {
                m_namespaceManager = value;
            }
        }

        #region Properties

        /// <summary>
        /// The depth of the mapping. 0, 1, .. n
        /// </summary>
        internal int Level { get; private set; }

        /// <summary>
        /// The name of the parent mapping.
        /// </summary>
        internal string Parent { get; private set; }

        /// <summary>
        /// The name of the mapping of this element.
        /// </summary>
        internal string MappingName { get; private set; }

        /// <summary>
        /// The name of the SharePoint List to add the items to.
        /// </summary>
        internal ListName ListName { get; private set; }

        /// <summary>
        /// Text of the first FormField with IsId='true' under this mapping, or null when there is
        /// none.
        /// </summary>
        internal string ListIdPath { get; private set; }

        /// <summary>
        /// The base path of the data connection.
        /// Note, this value may be null for the top level of mappings.
        /// </summary>
        internal string BasePath { get; private set; }

        /// <summary>
        /// Before we iterate the field mappings, we need to set the item
        /// to the BaseNode.
        /// Note, if the mapping is the top level mapping, this value will
        /// be node that represents the repeating node.
        /// </summary>
        internal XPathNavigator BaseNode { get; private set; }

        /// <summary>
        /// The URL of the SharePoint list in the mapping file.
        /// </summary>
        internal string ListUrl { get; private set; }

        /// <summary>
        /// Returns true of false depending upon it this is a repeating table.
        /// </summary>
        internal bool IsRepeating { get; private set; }

        #endregion

        internal Mapping(XPathNavigator node)
        {
            // BaseNode must be set first, because GetSharePointListUrl and GetFieldNodes read it
            // instead of taking the node as an argument.
            BaseNode = node;
            Level = GetMappingLevelNumber(node);
            Parent = GetParentMappingName(node);

            ListName = GetListName(node);
            ListIdPath = GetListIdPath(node);
            BasePath = GetRepeatingItemPath(node);

            MappingName = GetMappingName(node);
            ListUrl = GetSharePointListUrl();

            IsRepeating = GetIsRepeating(node);

            // A deferred query: new MappingField objects, and their debug asserts, are created
            // each time GetFields is enumerated, not here.
            this.m_fields =
                GetFieldNodes()
                .OfType<XPathNavigator>()
                .Select(n => new MappingField(n));
        }

        private bool GetIsRepeating(XPathNavigator node)
        {
            XPathNavigator isRepeatingNode = SelectNode(node, @"*[local-name() = 'IsRepeating']");
            // Only the exact texts "true" and "1" count; "True" or "yes" give false.
            return (isRepeatingNode != null) &&
                (isRepeatingNode.Value.Equals("true") || isRepeatingNode.Value.Equals("1"));
        }

        internal static XPathNavigator SelectNode(XPathNavigator start, string xpath)
        {
            return start.SelectSingleNode(xpath, NamespaceManager);
        }

        internal static string SelectNodeValueOrBlank(XPathNavigator start, string xpath)
        {
            XPathNavigator node = SelectNode(start, xpath);
            return node == null ? string.Empty : node.Value;
        }

        #region From the xml

        internal static XPathNavigator GetMappingLevelNode(XPathNavigator mappingNode)
        {
            return SelectNode(mappingNode, PathLevel);
        }

        internal static int GetMappingLevelNumber(XPathNavigator mappingNode)
        {
            XPathNavigator node = GetMappingLevelNode(mappingNode);
            int result;
            // "2" gives 2, while "x", an empty value or a missing Level element gives 0.
            if (node == null || !int.TryParse(node.Value, out result))
            {
                result = 0; // If we can't get a good level, just assume it is the base level.
            }

            return result;
        }

        internal static string GetParentMappingName(XPathNavigator mappingNode)
        {
            return SelectNodeValueOrBlank(mappingNode, @"*[local-name() = 'Properties']/*[local-name() = 'ParentMapping']");
        }

        internal static string GetMappingName(XPathNavigator mappingNode)
        {
            return SelectNodeValueOrBlank(mappingNode, @"@*[local-name() = 'mappingName']");
        }

        private static ListName GetListName(XPathNavigator mapping)
        {
            // Looks first inside this mapping, then falls back to the first ListCollection in the
            // whole document, so mappings without their own share it; the throw happens only when
            // none exists anywhere.
            XPathNavigator listNode = mapping.SelectSingleNode(".//*[local-name() = 'ListCollection']");
            if (listNode == null)
            {
                listNode = mapping.SelectSingleNode("//*[local-name() = 'ListCollection']");
                if (listNode == null)
                {
                    throw new RulesLibraryException("Unable to find ListCollection element in mapping.");
                }
            }

            XPathNavigator useName = listNode.SelectSingleNode("@*[local-name() = 'useName']");
            XPathNavigator listName = listNode.SelectSingleNode("@*[local-name() = 'ListName']");
            // ID is the element's text; UseName is set only for the exact value "true"; Name is
            // empty when the attribute is missing.
            ListName list = new ListName
            {
                ID = listNode.Value,
                UseName = useName != null && useName.Value == "true",
                Name = listName != null ? listName.Value : string.Empty
            };
            return list;
        }

        internal static string GetListIdPath(XPathNavigator mapping)
        {
            XPathNavigator listNode = mapping.SelectSingleNode(".//*[local-name() = 'FormField'][@*[local-name() = 'IsId'] = 'true']");
            return listNode == null ? null : listNode.Value;
        }

        private static string GetRepeatingItemPath(XPathNavigator mappingNode)
        {
            // The RepeatingGroup text becomes BasePath; null when this mapping has none.
            XPathNavigator groupNode = mappingNode.SelectSingleNode(".//*[local-name() = 'RepeatingGroup']");
            return groupNode == null ? null : groupNode.Value;
        }

        private string GetSharePointListUrl()
        {
            // An absolute path, so every mapping in one document reads the same URL; a missing
            // element makes .Value throw NullReferenceException.
            return BaseNode.SelectSingleNode("//*[local-name() = 'SharePointListURL']").Value;
        }

        private XPathNodeIterator GetFieldNodes()
        {
            // Matches Mapping elements at any depth below BaseNode, each read as one MappingField.
            string xpath = ".//*[local-name() = 'Mapping']";
            return BaseNode.Select(xpath);
        }
        #endregion // Get From Xml

        #region Methods
        internal IEnumerable<MappingField> GetFields()
        {
            return m_fields;
        }

        #region Base Path Stuff
        /// <summary>
        /// A BasePath that is null, empty or only whitespace counts as absent.
        /// </summary>
        internal bool HasBasePath { get { return !Utilities.IsNullOrWhitespace(BasePath); } }

        internal string GetWholeFieldPath(string relPath)
        {
            // With BasePath "my:Items/my:Item" and relPath "my:Name" this gives
            // "my:Items/my:Item/my:Name"; without a base path relPath is returned unchanged.
            return HasBasePath ? BasePath + "/" + relPath : relPath;
        }
        #endregion // Base Path Stuff

        #endregion
    }

    /// <summary>
    /// Represents a mapping field.
    /// </summary>
    internal class MappingField
    {
        #region Properties

        internal bool IsRichText { get; private set; }
        internal bool IsId { get; private set; }
        internal bool IsAttachment { get; private set; }
        internal bool IsDate { get; private set; }
        internal bool IsParentId { get; private set; }

        internal string SharePointColumn { get; private set; }
        internal string XPath { get; private set; }

        #endregion

        internal MappingField(XPathNavigator fieldMappingNode)
        {
            // Get either the FormField.
            XPathNavigator formField = fieldMappingNode.SelectSingleNode(@"*[local-name() = 'FormField']");
            // The asserts run only in debug builds; in release a missing FormField throws at
            // formField.Value, while a missing column gives an empty string.
            Debug.Assert(formField != null, "FormField element not found.");

            // Get the SharePointColumn node.
            XPathNavigator column = fieldMappingNode.SelectSingleNode(@"*[local-name() = 'SharePointColumn']");
            Debug.Assert(column != null, "SharePointColumn element not found");

            SharePointColumn = column == null ? string.Empty : column.Value;
            XPath = formField.Value;

            // Every flag needs the attribute text to be exactly "true" or "1", matched by local
            // name whatever its namespace.
            IsRichText = IsAttributeTrue(formField, "IsRichText");
            IsId = IsAttributeTrue(formField, "IsId");
            IsAttachment = IsAttributeTrue(formField, "IsAttachment");
            IsDate = IsAttributeTrue(formField, "IsDate");
            IsParentId = IsAttributeTrue(formField, "IsParentId");
        }

        private static bool IsAttributeTrue(XPathNavigator element, string attributeName)
        {
            XPathNavigator n = element.SelectSingleNode(string.Format("@*[local-name() = '{0}']", attributeName));
            return (n != null) && (n.Value.Equals("true") || n.Value.Equals("1"));
        }
    }

    /// <summary>
    /// Contains the ID and Name of an SPList. Also contains
    /// support for returning the right property based upon
    /// the UseName value.
    /// </summary>
    internal class ListName
    {
        internal string Name { get; set; }
        internal string ID { get; set; }
        internal bool UseName { get; set; }

        internal string ListNameToUse
        {
            get
            {
                // With UseName true the list is addressed by Name, otherwise by the ID text read
                // from ListCollection.
                return UseName ? Name : ID;
            }
        }
    }

    internal class SharePointResult
    {
        internal const string SuccessCode = "0x00000000";

        private static XmlNamespaceManager Manager = SharePointCommon.GetSoapManager();

        internal string ErrorCode { get; private set; }
        internal string ErrorText { get; private set; }

        internal static IEnumerable<SharePointResult> GetResults(XPathNavigator nav)
        {
            // Selects every s:Result anywhere in the reply, mapped lazily, one SharePointResult
            // per element.
            return nav.Select("//s:Result", Manager)
                .OfType<XPathNavigator>()
                .Select(n => GetResult(n));
        }

        private static SharePointResult GetResult(XPathNavigator n)
        {
            // A missing ErrorCode counts as success. ErrorText is read only for a trimmed code
            // that differs from SuccessCode, ignoring case; otherwise it stays empty.
            string errorCode = SuccessCode;
            string errorText = "";

            XPathNavigator codeNode = n.SelectSingleNode("s:ErrorCode", Manager);
            if (codeNode != null)
            {
                errorCode = codeNode.Value.Trim();
                if (!errorCode.Equals(SharePointResult.SuccessCode, StringComparison.InvariantCultureIgnoreCase))
                {
                    XPathNavigator textNode = n.SelectSingleNode("s:ErrorText", Manager);
                    if (textNode != null)
                    {
                        errorText = textNode.Value.Trim();
                    }
                }
            }

            return new SharePointResult { ErrorCode = errorCode, ErrorText = errorText };
        }
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    internal class SubmitToSharePoint : CommandStarter
    {
        private const string SUBMITTOSHAREPOINT_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";
        private const string SUBMITTOSHAREPOINT_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";
        private const string SUBMITTOSHAREPOINT_INCORRECT_DATACONNECTION_TYPE = "Invalid connection type for dssubmit";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
            {
                {"dssubmit", "Submit Data Connection Name"}
            };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
            {
                {PARAM_DSNAME, "Data Source Name"},
                {PARAM_OVERWRITE, "Allow overwriting the target file"},
                {PARAM_URL, "Folder location to save"}
            };
            }
        }

        protected override ICommandResult Execute()
        {
            string dsname = Commands.GetParamValue(PARAM_DSNAME);
            // Overwrite defaults to false when the parameter is absent.
            bool overwrite = Commands.GetBoolParamValue(PARAM_OVERWRITE, false);
            string dssubmit = Commands.GetParamValue("dssubmit");
            string url = Commands.GetParamValue(PARAM_URL);

            // Browser mode goes through SubmitToSharePoint_Browser; the other path calls
            // PerformSubmit directly.
            if (Commands.UseBrowserAPIs())
                SubmitToSharePoint_Browser(dsname, dssubmit, overwrite, url);
            else
                PerformSubmit(dsname, dssubmit, overwrite, url);

            return CommandResult.Succeeded;
        }

        private void PerformSubmit(string domName, string dsnamesubmit, bool overwriteExisting, string url)
        {
            XPathNavigator dom = Commands.GetDataSource(domName);
            FileSubmitConnection conn = Commands.GetDataConnection(dsnamesubmit) as FileSubmitConnection;

            // The connection must be a FileSubmitConnection; any other type, or a missing name,
            // ends here with an error.
            if (conn == null)
            {
                throw new RulesLibraryException(SUBMITTOSHAREPOINT_INCORRECT_DATACONNECTION_TYPE);
            }

            string originalUrl = null;

            // A non-empty url replaces FolderUrl for this one submit only. The finally block puts
            // the old value back even when Execute throws, and originalUrl stays null when no swap
            // was made, so nothing is restored.
            try
            {
                if (!String.IsNullOrEmpty(url))
                {
                    originalUrl = conn.FolderUrl;
                    conn.FolderUrl = url;
                }
                conn.Execute(dom);
            }
            finally
            {
                // restore the original URL
                if (originalUrl != null)
                {
                    conn.FolderUrl = originalUrl;
                }
            }
        }


        private void SubmitToSharePoint_Browser(string domName, string dsnamesubmit, bool overwrite, string url)
        {
            // Passes its arguments unchanged to PerformSubmit.
            PerformSubmit(domName, dsnamesubmit, overwrite, url);
        }
    }
}
