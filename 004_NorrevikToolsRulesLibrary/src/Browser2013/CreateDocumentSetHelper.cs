/*
 * Creates a SharePoint document set from a ContentTypeCreationInfo. Create hands CreateDocumentSet
 * to SharePointCommon.PerformListFunction for the configured site and library. Inside, the content
 * type is looked up by name or ID, defaulting to "Document Set", and the definition's fields are
 * turned into a property table. The set is then created under the list's root folder with the
 * given name. A content type, field or user that cannot be found is reported as a
 * RulesLibraryException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SharePoint;
using Microsoft.Office.DocumentManagement.DocumentSets;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
    internal class CreateDocumentSetHelper
    {
        /// <summary>
        /// Used whenever CreationInfo.ContentType is null or empty, both for the lookup and in the
        /// not-found message.
        /// </summary>
        internal const string DefaultDocumentSetType = "Document Set";

        private ContentTypeCreationInfo _creationInfo;

        /// <summary>
        /// The null check is a Debug.Assert, so it runs only in debug builds.
        /// </summary>
        private ContentTypeCreationInfo CreationInfo
        {
            get { return _creationInfo; }
            set
            {
                System.Diagnostics.Debug.Assert(value != null);
                _creationInfo = value;
            }
        }

        internal CreateDocumentSetHelper(ContentTypeCreationInfo creationInfo)
        {
            CreationInfo = creationInfo;
        }

        internal void Create()
        {
            SharePointCommon.PerformListFunction<DocumentSet>(CreationInfo.SiteUrl, null, CreationInfo.LibraryName, CreateDocumentSet);
        }

        [ExcludeFromCodeCoverage]
        private DocumentSet CreateDocumentSet(SPList list)
        {
            var contentTypeName = string.IsNullOrEmpty(CreationInfo.ContentType) ? DefaultDocumentSetType : CreationInfo.ContentType;

            var docSetContentType = GetContentType(list, contentTypeName, CreationInfo.ContentTypeIsId);
            // DocSetNotFoundError always throws, so docSetContentType is non-null after this
            // check.
            if (docSetContentType == null)
            {
                DocSetNotFoundError();
            }

            var properties = GetProperties(docSetContentType);

            var rootFolder = list.RootFolder;

            // The set goes directly under the list's root folder, with the name passed as given.
            var newDocSet = DocumentSet.Create(rootFolder, CreationInfo.Name, docSetContentType.Id, properties, true);

            return newDocSet;
        }

        /// <summary>
        /// Builds a table keyed by field name. Fields whose value resolves to null, such as a user
        /// field with an empty value, are left out rather than stored as null.
        /// </summary>
        private Hashtable GetProperties(SPContentType contentType)
        {
            var properties = new Hashtable();

            if (CreationInfo.Fields != null)
            {
                foreach (var field in CreationInfo.Fields)
                {
                    var propertyValue = GetPropertyValue(field.Value, field.Key, contentType);
                    if (propertyValue != null)
                        properties.Add(field.Key, propertyValue);
                }
            }

            return properties;
        }

        /// <summary>
        /// Any failure looking up the field in the content type is reported as an invalid property
        /// name. User fields are resolved to a user object through the content type's parent web;
        /// every other field type passes its string through unchanged.
        /// </summary>
        private object GetPropertyValue(string value, string property, SPContentType contentType)
        {
            SPField field;
            try
            {
                field = contentType.Fields.GetField(property);
            }
            catch
            {
                throw new RulesLibraryException("Invalid property name: " + property);
            }

            switch (field.Type)
            {
                case SPFieldType.User:
                    return GetUser(contentType.ParentWeb, value);                    
                default:
                    return value;
            }
        }

        /// <summary>
        /// An empty value returns null so that GetProperties drops it. A non-empty value that
        /// EnsureUser cannot resolve throws an invalid user name error.
        /// </summary>
        private static object GetUser(SPWeb sPWeb, string value)
        {
            try
            {
                return string.IsNullOrEmpty(value) ? null : sPWeb.EnsureUser(value);
            }
            catch
            {
                throw new RulesLibraryException("Invalid user name: " + value);
            }
        }

        /// <summary>
        /// Always throws; the wording depends on whether the content type was given as an ID or as
        /// a name.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void DocSetNotFoundError()
        {
            string message;
            if (CreationInfo.ContentTypeIsId)
            {
                message = "No content type with the ID {0} could be found in the library {1}.";
            }
            else
            {
                message = "The {0} content type could not be found in the library {1}.";
            }

            throw new RulesLibraryException(
                    string.Format(message,
                                  string.IsNullOrEmpty(CreationInfo.ContentType) ? DefaultDocumentSetType : CreationInfo.ContentType,
                                  CreationInfo.LibraryName));
        }

        /// <summary>
        /// Indexes the list's content types by parsed ID when byId is set and by name otherwise.
        /// The caller treats a null result as not found.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private static SPContentType GetContentType(SPList list, string type, bool byId)
        {
            if (byId)
            {
                return list.ContentTypes[ParseContentTypeId(type)];
            }

            return list.ContentTypes[type];
        }

        /// <summary>
        /// Turns a malformed ID string, which makes the SPContentTypeId constructor fail, into a
        /// RulesLibraryException that names the value.
        /// </summary>
        [ExcludeFromCodeCoverage]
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
