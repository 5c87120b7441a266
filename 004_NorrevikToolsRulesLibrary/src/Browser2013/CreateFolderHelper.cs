/*
 * Base for folder-creating helpers: holds the creation info and derives two settings from it for
 * subclasses, which implement Create.
 */
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class CreateFolderHelper
    {
        private ContentTypeCreationInfo _creationInfo;

        internal abstract void Create();

        protected ContentTypeCreationInfo CreationInfo
        {
            get { return _creationInfo; }
            set
            {
                System.Diagnostics.Debug.Assert(value != null);
                _creationInfo = value;
            }
        }

        protected CreateFolderHelper(ContentTypeCreationInfo creationInfo)
        {
            CreationInfo = creationInfo;
        }

        /// <summary>
        /// True only when a content type was given; an empty string counts as none.
        /// </summary>
        protected bool CreateWithContentType
        {
            get
            {
                return !string.IsNullOrEmpty(CreationInfo.ContentType);
            }
        }

        /// <summary>
        /// Names the item field to set: "ContentTypeId" when the value is an ID, otherwise
        /// "ContentType".
        /// </summary>
        protected string ContentTypeProperty
        {
            get
            {
                return "ContentType" + (CreationInfo.ContentTypeIsId ? "Id" : "");
            }
        }
    }
}
