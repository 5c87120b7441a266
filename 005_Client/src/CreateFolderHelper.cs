/*
 * Creates a folder path in a SharePoint list by sending UpdateListItems batches through an
 * InfoPath web service connection. The abstract base holds the creation info and works out whether
 * to send a content type, and under which field name. The web service subclass splits the
 * requested name into segments and creates each ancestor folder in turn. Each segment gets its own
 * CAML document built from the template, which is then sent and checked. An already-exists result
 * counts as success, so the walk can pass through folders that are already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class CreateFolderHelper
    {
        internal abstract void Create();

        protected ContentTypeCreationInfo CreationInfo { get; set; }

        protected CreateFolderHelper(ContentTypeCreationInfo creationInfo) {
            CreationInfo = creationInfo;
        }

        protected bool CreateWithContentType {
            get { return !string.IsNullOrEmpty(CreationInfo.ContentType); }
        }

        protected string ContentTypeProperty {
            get {
                // Yields "ContentTypeId" when the content type is given as an ID and "ContentType"
                // otherwise; this becomes the Name of the extra CAML field.
                return "ContentType" + (CreationInfo.ContentTypeIsId ? "Id" : "");
            }
        }
    }

    internal class CreateFolderHelper_WS : CreateFolderHelper
    {
        /// <summary>
        /// The inner Batch resets the default namespace to empty, so the XPath queries below prefix
        /// only listName and updates with s: and leave Batch, Method and Field unprefixed.
        /// </summary>
        private const string CreateFolderCAML = @"
            <UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
              <listName/>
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
        private const string FOLDER_EXISTS_CODE = "0x8107090d";

        private static XmlNamespaceManager Manager = SharePointCommon.GetSoapManager();

        private WebServiceConnection WebService { get; set; }

        internal CreateFolderHelper_WS(ContentTypeCreationInfo creationInfo, WebServiceConnection webService) : base(creationInfo)
        {
            WebService = webService;
        }

        internal override void Create() {
            CreateFolderRec();
        }

        private void CreateFolderRec() {
            // Empty segments are dropped, so "a//b/" yields ["a", "b"] and an empty name creates
            // nothing.
            CreateFolderRec("", CreationInfo.Name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private void CreateFolderRec(string soFar, IList<string> remaining) {
            if (remaining.Any()) {
                var curr = soFar + remaining.First();

                // Only the last segment carries the content type: for "a/b/c" the calls are
                // EnsureFolder("a"), EnsureFolder("a/b") and then EnsureFolder("a/b/c") with the
                // content type.
                var useCt = (remaining.Count() == 1) && CreateWithContentType;
                EnsureFolder(curr, useCt);

                CreateFolderRec(curr + "/", remaining.Skip(1).ToList());
            }
        }

        private void EnsureFolder(string path, bool useContentType) {
            var camlXml = MakeCreationCaml(path, useContentType);

            var nullNav = new XmlDocument().CreateNavigator();
            // The response is written into a fresh empty document, which is then read for its
            // first result.
            WebService.Execute(camlXml.CreateNavigator(), nullNav, null);

            var result = SharePointResult.GetResults(nullNav).FirstOrDefault();
            // No result at all counts as success; a result is accepted only with code 0x00000000
            // or the folder-exists code, and any other code throws with its error text.
            if ((result != null) && !IsOkFolderCode(result.ErrorCode))
                throw new RulesLibraryException(string.Format("Failed to create folder '{0}': {1}", path, result.ErrorText));
        }

        private XmlDocument MakeCreationCaml(string path, bool useContentType) {
            var camlXml = CreateFolderCAML.ToXmlDocument();

            PrepareFolderCAML(CreationInfo.LibraryName, path, camlXml);

            if (useContentType)
                PrepareContentTypeCAML(camlXml);

            return camlXml;
        }

        private static void PrepareFolderCAML(string library, string path, XmlDocument input) {
            input.SelectSingleNode("/*/s:listName", Manager).InnerText = library;
            input.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'BaseName']", Manager).InnerText = path;
        }

        private void PrepareContentTypeCAML(XmlDocument camlXml) {
            // With a content type, FSObjType is removed and a ContentType or ContentTypeId field
            // is appended to the Method in its place.
            XmlNode fsObjType = camlXml.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'FSObjType']", Manager);
            fsObjType.ParentNode.RemoveChild(fsObjType);

            using (var writer = camlXml.SelectSingleNode("/*/s:updates/Batch/Method", Manager).CreateNavigator().AppendChild()) {
                writer.WriteStartElement("Field");
                writer.WriteAttributeString("Name", ContentTypeProperty);
                writer.WriteValue(CreationInfo.ContentType);
                writer.WriteEndElement();
            }
        }

        private static bool IsOkFolderCode(string code) {
            return code.EqualsIgnoreCase("0x00000000") || code.EqualsIgnoreCase(FOLDER_EXISTS_CODE);
        }
    }
}
