/*
 * Declares a generic interface over SharePoint item access: fetch an item by id, read its modified
 * time, find a field by name, test the field's kind, and read plain or rich text values. It also
 * declares a plugin contract that hands out a Command by name.
 */
using System;
using System.Xml.XPath;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.Office.InfoPath;


namespace Norrevik.Tools.RulesLibrary
{
    interface SharePointRefreshProcessor<TItem, TField>
    {
        TItem GetItem(string id);

        DateTime? GetModifiedDateTime(TItem item);

        TField GetField(TItem item, string name);

        bool IsLookup(TField field);
        bool IsBoolean(TField field);
        string GetFieldValue(TItem item, TField field);
        string GetFieldRichTextValue(TItem item, TField field);
    }

}

namespace Norrevik.Tools.RulesLibrary.Plugins
{
    public interface qRulesPlugin
    {
        Command GetCommand(string name);
    }
}
