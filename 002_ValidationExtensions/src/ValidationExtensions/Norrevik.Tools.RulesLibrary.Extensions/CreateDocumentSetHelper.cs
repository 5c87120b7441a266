/*
 * Creates one document set in a SharePoint library from a ContentTypeCreationInfo. Create hands
 * CreateDocumentSet to SharePointCommon.PerformListFunction together with the site URL and library
 * name. That callback looks up the content type by name or ID, turns the Fields dictionary into a
 * property Hashtable keyed by field name, and calls DocumentSet.Create in the list's root folder.
 * Content type, field and user failures surface as RulesLibraryException.
 */
using Microsoft.Office.DocumentManagement.DocumentSets;
using Microsoft.SharePoint;
using System;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
    internal class CreateDocumentSetHelper
    {
		/// <summary>
		/// Used as the content type name whenever CreationInfo.ContentType is empty.
		/// </summary>
		internal const string DefaultDocumentSetType = "Document Set";

        private ContentTypeCreationInfo CreationInfo { get; set; }

        internal CreateDocumentSetHelper(ContentTypeCreationInfo creationInfo)
        {
            this.CreationInfo = creationInfo;
        }

        internal void Create()
        {
            SharePointCommon.PerformListFunction(this.CreationInfo.SiteUrl, null, CreationInfo.LibraryName, CreateDocumentSet);
        }

        private DocumentSet CreateDocumentSet(SPList list)
        {
            var type = string.IsNullOrEmpty(CreationInfo.ContentType) ? DefaultDocumentSetType : CreationInfo.ContentType;
            var contentType = GetContentType(list, type, CreationInfo.ContentTypeIsId);
            // A null lookup result means the list has no such content type. DocSetNotFoundError
            // always throws, so execution stops here.
            if (contentType == null) DocSetNotFoundError();
            
            var props = GetProperties(contentType);

            var rootFolder = list.RootFolder;

            // The final true asks DocumentSet.Create to provision the content type's default
            // content.
            var docSet = DocumentSet.Create(rootFolder, CreationInfo.Name, contentType.Id, props, true);
            return docSet;
        }

        private Hashtable GetProperties(SPContentType contentType)
        {
            var props = new Hashtable();
            if (CreationInfo.Fields != null)
            {
                foreach (var pair in CreationInfo.Fields)
                {
                    var value = GetPropertyValue(pair.Value, pair.Key, contentType);
                    // Null values, which only come from empty User fields, are left out of the
                    // Hashtable entirely.
                    if (value != null) props.Add(pair.Key, value);
                }
            }
            return props;
        }

        private object GetPropertyValue(string value, string property, SPContentType contentType)
        {
            SPField field;
            try
            {
                // Each key must name a field of the content type, and a failed lookup is reported
                // as an invalid property name.
                field = contentType.Fields.GetField(property);
            }
            catch
            {
                throw new RulesLibraryException("Invalid property name: " + property);
            }

            var type = field.Type;
            // User fields need a user object, so the text is resolved through the content type's
            // parent web. Every other field type passes the string through unchanged.
            if (type == SPFieldType.User) return GetUser(contentType.ParentWeb, value);

            return value;
        }

        private static object GetUser(SPWeb sPWeb, string value)
        {
            try
            {
                // EnsureUser resolves the login name, adding the user to the web if needed. Any
                // failure becomes an invalid user name error.
                return string.IsNullOrEmpty(value) ? null : sPWeb.EnsureUser(value);
            }
            catch
            {
                // Bad user name
                throw new RulesLibraryException("Invalid user name: " + value);
            }
        }

        private void DocSetNotFoundError()
        {
            string message;
            if (CreationInfo.ContentTypeIsId) message = "No content type with the ID {0} could be found in the library {1}.";
            else message = "The {0} content type could not be found in the library {1}.";

            // Reports the default type name when ContentType is empty, which matches the name that
            // was actually looked up.
            throw new RulesLibraryException(string.Format(message, string.IsNullOrEmpty(CreationInfo.ContentType) ? DefaultDocumentSetType : CreationInfo.ContentType, CreationInfo.LibraryName));
        }

        private static SPContentType GetContentType(SPList list, string type, bool byId)
        {
            if (byId)
            {
                // In ID mode the text must parse as an SPContentTypeId, so a malformed ID throws
                // before the lookup runs.
                return list.ContentTypes[ParseContentTypeId(type)];
            }

            return list.ContentTypes[type];
        }

        private static SPContentTypeId ParseContentTypeId(string id)
        {
            try
            {
                return new SPContentTypeId(id);
            }
            catch
            {
                throw new RulesLibraryException(string.Format("The content type id '{0}' is invalid.", id));
            }
        }
    }
}
