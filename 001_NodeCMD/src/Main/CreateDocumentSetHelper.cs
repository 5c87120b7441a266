/*
 * Creates a document set described by a ContentTypeCreationInfo. Create hands CreateDocumentSet to
 * PerformListFunction with the site URL and library name. That method resolves the content type on
 * the list by name or ID, turns Fields into a property Hashtable and creates the set under the
 * list's root folder. User-type fields become users looked up in the content type's parent web,
 * while other values pass through as strings.
 */
using Microsoft.Office.DocumentManagement.DocumentSets;
using Microsoft.SharePoint;
using System;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
	class CreateDocumentSetHelper
	{

		internal const string DefaultDocumentSetType = "Document Set";
		private ContentTypeCreationInfo CreationInfo { get; set; }

		internal CreateDocumentSetHelper(ContentTypeCreationInfo creationInfo)
		{
			CreationInfo = creationInfo;
		}

		internal void Create()
		{
			SharePointCommon.PerformListFunction(CreationInfo.SiteUrl, null, CreationInfo.LibraryName, CreateDocumentSet);
		}

		private DocumentSet CreateDocumentSet(SPList list)
		{
			// An empty ContentType falls back to DefaultDocumentSetType.
			var documentSetType = String.IsNullOrEmpty(CreationInfo.ContentType) ? DefaultDocumentSetType : CreationInfo.ContentType;
			var contentType = GetContentType(list, documentSetType, CreationInfo.ContentTypeIsId);
			// DocSetNotFoundError always throws, so contentType is non-null past this point.
			if (contentType == null)
				DocSetNotFoundError();
			var properties = GetProperties(contentType);
			// The final true asks DocumentSet.Create to provision the content type's default
			// content.
			return DocumentSet.Create(list.RootFolder, CreationInfo.Name, contentType.Id, properties, true);
		}

		private Hashtable GetProperties(SPContentType contentType)
		{
			var props = new Hashtable();
			if (CreationInfo.Fields != null)
			{
				foreach (var kv in CreationInfo.Fields)
				{
					// A null result, from an empty user name, leaves the field out of the
					// Hashtable entirely.
					var propVal = GetPropertyValue(kv.Value, kv.Key, contentType);
					if (propVal != null)
						props.Add(kv.Key, propVal);
				}
			}
			return props;
		}

		private object GetPropertyValue(String value, string property, SPContentType contentType)
		{
			SPField field;
			try
			{
				// Any failure of the field lookup is rethrown as an invalid property name.
				field = contentType.Fields.GetField(property);
			}
			catch
			{
				throw new RulesLibraryException("Invalid property name: " + property);
			}
			return field.Type == SPFieldType.User ? GetUser(contentType.ParentWeb, value) : value;
		}

		private static object GetUser(SPWeb sPWeb, string value)
		{
			try
			{
				// An empty name yields null and so skips the field; a failed lookup of a non-empty
				// name is rethrown as an invalid user.
				return String.IsNullOrEmpty(value) ? null : sPWeb.Users[value];
			}
			catch
			{
				throw new RulesLibraryException("Invalid user name: " + value);
			}
		}

		private void DocSetNotFoundError()
		{
			string messageFormat;
			// The message wording follows how the lookup was done: by ID or by name.
			if (CreationInfo.ContentTypeIsId)
				messageFormat = @"No content type with the ID {0} could be found in the library {1}.";
			else
				messageFormat = @"The {0} content type could not be found in the library {1}.";
			throw new RulesLibraryException(String.Format(messageFormat, CreationInfo.ContentType, CreationInfo.LibraryName));
		}

		private static SPContentType GetContentType(SPList list, string type, bool byId)
		{
			if (byId)
				return list.ContentTypes[ParseContentTypeId(type)];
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
				throw new RulesLibraryException(String.Format("The content type id '{0}' is invalid.", id));
			}
		}
	}
}
