/*
 * Wraps an SPField and exposes its SharePoint field type, which the lookup and boolean checks in
 * the refresh processor use.
 */
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ListFieldWrapper
    {
        internal SPField Field { get; private set; }
        internal ListFieldWrapper(SPField field)
        {
            this.Field = field;
        }


        internal SPFieldType Type
        {
            get { return this.Field.Type; }
        }
    }
}
