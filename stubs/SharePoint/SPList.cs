// Stand-in for the SharePoint server object model (Microsoft.SharePoint) used so the project's code can run on Linux; not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFileSystemObjectType
    {
        File,
        Folder
    }

    public enum SPFieldType
    {
        Invalid,
        Integer,
        Text,
        Note,
        DateTime,
        Counter,
        Choice,
        Lookup,
        Boolean,
        Number,
        User
    }

    /// <summary>Lists of a web: the files &lt;web&gt;/lists/*.xml.</summary>
    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) => this.web = web;

        /// <summary>List by title; throws ArgumentException when there is none, as SharePoint does.</summary>
        public SPList this[string strListName] => All().FirstOrDefault(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");

        /// <summary>List by ID; null when there is none.</summary>
        public SPList this[Guid uniqueID] => All().FirstOrDefault(l => l.ID == uniqueID);

        public IEnumerator GetEnumerator() => All().GetEnumerator();

        private List<SPList> All()
        {
            string dir = Path.Combine(web.Folder, "lists");
            if (!Directory.Exists(dir)) return new List<SPList>();
            return Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal).Select(f => new SPList(web, f)).ToList();
        }
    }

    public class SPList
    {
        private static readonly string[] BuiltInFields = { "ID:Counter", "Title:Text", "Created:DateTime", "Modified:DateTime" };
        internal readonly SPWeb Web;
        internal readonly string Url;
        private readonly string file;

        internal SPList(SPWeb web, string file)
        {
            Web = web;
            this.file = file;
            XElement root = Load().Root;
            Title = (string)root.Attribute("Title") ?? Path.GetFileNameWithoutExtension(file);
            Url = (string)root.Attribute("Url") ?? "Lists/" + Title;
            Guid id;
            // Without an Id attribute, the ID is a GUID built from the MD5 hash of the lower-cased
            // title. It stays the same across loads, and lists whose titles differ only in case
            // get the same ID; SharePoint gives each list its own GUID when the list is created.
            ID = Guid.TryParse((string)root.Attribute("Id"), out id) ? id
                : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Title.ToLowerInvariant())));
        }

        public Guid ID { get; private set; }

        public string Title { get; private set; }

        public SPFolder RootFolder => new SPFolder(Web, Url, this);

        public SPFieldCollection Fields
        {
            get
            {
                var declared = (Load().Root.Element("Fields") ?? new XElement("Fields")).Elements("Field").ToList();
                var builtIn = BuiltInFields.Select(f => f.Split(':'))
                    .Where(f => !declared.Any(d => (string)d.Attribute("Name") == f[0]))
                    .Select(f => new XElement("Field", new XAttribute("Name", f[0]), new XAttribute("DisplayName", f[0]), new XAttribute("Type", f[1])));
                return new SPFieldCollection(builtIn.Concat(declared).Select(e => new SPField(e)));
            }
        }

        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(this, (Load().Root.Element("ContentTypes") ?? new XElement("ContentTypes")).Elements("ContentType"));

        public SPListItemCollection Folders => new SPListItemCollection(this, AllItems().Where(i => i.IsFolder));

        /// <summary>Items matching the CAML &lt;Where&gt; (Eq, And, Or on stored values); all items when it is empty.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement where = XElement.Parse("<Query>" + (query.Query ?? "") + "</Query>").DescendantsAndSelf("Where").FirstOrDefault();
            XElement condition = where == null ? null : where.Elements().FirstOrDefault();
            return new SPListItemCollection(this, AllItems().Where(i => condition == null || Matches(i, condition)));
        }

        /// <summary>Throws ArgumentException when there is no item with that ID.</summary>
        public SPListItem GetItemById(int id)
        {
            SPListItem item = AllItems().FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist: " + id);
            return item;
        }

        /// <summary>New, unsaved item in the folder (server-relative, absolute or site-relative URL; empty = root folder).</summary>
        public SPListItem AddItem(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            string folder = string.IsNullOrEmpty(folderUrl) ? Url : Web.SiteRelative(folderUrl);
            var item = new SPListItem(this, new XElement("Item", new XAttribute("ID", 0), new XAttribute("Folder", folder)));
            if (underlyingObjectType == SPFileSystemObjectType.Folder) item["FSObjType"] = 1;
            return item;
        }

        /// <summary>
        /// This stub does nothing here, and its lists have no settable properties; SharePoint's
        /// SPList.Update writes changed list properties to the content database.
        /// </summary>
        public void Update() { }

        internal XDocument Load() => SPStandInStore.Load(file, "List");

        internal void Save(XDocument doc)
        {
            SPStandInStore.Save(doc, file);
        }

        private IEnumerable<SPListItem> AllItems() => Load().Root.Elements("Items").Elements("Item").Select(e => new SPListItem(this, e)).ToList();

        private static bool Matches(SPListItem item, XElement condition)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(item, c));
                case "Or":
                    return condition.Elements().Any(c => Matches(item, c));
                case "Eq":
                    string field = (string)condition.Element("FieldRef").Attribute("Name");
                    string value = (string)condition.Element("Value");
                    return string.Equals(item.RawValue(field), value, StringComparison.OrdinalIgnoreCase);
                default:
                    throw new NotSupportedException("CAML element not supported by the stand-in: " + condition.Name.LocalName);
            }
        }
    }

    public class SPQuery
    {
        /// <summary>
        /// GetItems does not read this in this stub; in SharePoint it makes the query return the
        /// folder that holds the item with the given ID.
        /// </summary>
        public bool ItemIdQuery { get; set; }
        public string Query { get; set; }
    }

    public class SPField
    {
        private readonly XElement schema;

        internal SPField(XElement schema) => this.schema = schema;

        internal string InternalName => (string)schema.Attribute("Name");

        public Guid Id
        {
            get
            {
                Guid id;
                return Guid.TryParse((string)schema.Attribute("ID"), out id) ? id : Guid.Empty;
            }
        }

        /// <summary>From the schema's Type attribute; Invalid for types not in SPFieldType (e.g. TaxonomyFieldType).</summary>
        public SPFieldType Type
        {
            get
            {
                SPFieldType type;
                return Enum.TryParse((string)schema.Attribute("Type"), out type) ? type : SPFieldType.Invalid;
            }
        }

        public string TypeDisplayName
        {
            get
            {
                string type = (string)schema.Attribute("Type") ?? "";
                // This gives the raw Type attribute, for example "Text", except for taxonomy
                // fields; SharePoint returns the type's display name, such as "Single line of
                // text".
                return type.StartsWith("TaxonomyFieldType", StringComparison.Ordinal) ? "Managed Metadata" : type;
            }
        }

        public string SchemaXml => schema.ToString(SaveOptions.DisableFormatting);

        public string StaticName => (string)schema.Attribute("StaticName") ?? InternalName;

        public string Title => (string)schema.Attribute("DisplayName") ?? InternalName;
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> fields;

        internal SPFieldCollection(IEnumerable<SPField> fields)
        {
            this.fields = fields.ToList();
        }

        /// <summary>By internal name, display name or static name; throws ArgumentException when missing.</summary>
        public SPField GetField(string strName)
        {
            SPField field = Find(strName);
            if (field == null) throw new ArgumentException("Field not found: " + strName);
            return field;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = fields.FirstOrDefault(f => f.InternalName == strName);
            if (field == null) throw new ArgumentException("Field not found: " + strName);
            return field;
        }

        public IEnumerator GetEnumerator() => fields.GetEnumerator();

        internal SPField Find(string name) => fields.FirstOrDefault(f => f.InternalName == name) ?? fields.FirstOrDefault(f => f.Title == name)
                ?? fields.FirstOrDefault(f => f.StaticName == name);

        internal SPField Find(Guid id) => fields.FirstOrDefault(f => f.Id == id);

        internal SPFieldCollection Filter(Func<SPField, bool> predicate) => new SPFieldCollection(fields.Where(predicate));
    }

    public class SPListItem
    {
        internal readonly SPList List;
        private readonly XElement data;

        internal SPListItem(SPList list, XElement data)
        {
            List = list;
            this.data = new XElement(data);
        }

        public int ID => (int)data.Attribute("ID");

        public SPFieldCollection Fields => List.Fields;

        public SPAttachmentCollection Attachments => new SPAttachmentCollection(this);

        /// <summary>Site-relative: folder + "/" + Name (e.g. "Shared Documents/A"), or folder + "/ID_.000" for items without a Name.</summary>
        public string Url => (string)data.Attribute("Folder") + "/" + (RawValue("Name") ?? ID + "_.000");

        /// <summary>Values are typed by the list field: Boolean -> bool, DateTime -> DateTime, Counter/Integer -> int,
        /// Number -> double, anything else -> the stored string (lookups and users as "id;#text").</summary>
        public object this[string fieldName]
        {
            get
            {
                SPField field = Fields.Find(fieldName);
                // A name that matches no field is read as a raw stored value and returned as a
                // string; SharePoint throws ArgumentException for a field the list lacks.
                string raw = RawValue(field == null ? fieldName : field.InternalName);
                if (raw == null) return null;
                switch (field == null ? SPFieldType.Text : field.Type)
                {
                    case SPFieldType.Boolean: return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
                    case SPFieldType.DateTime: return DateTime.Parse(raw, CultureInfo.InvariantCulture);
                    case SPFieldType.Counter:
                    case SPFieldType.Integer: return int.Parse(raw, CultureInfo.InvariantCulture);
                    case SPFieldType.Number: return double.Parse(raw, CultureInfo.InvariantCulture);
                    default: return raw;
                }
            }
            set
            {
                SPField field = Fields.Find(fieldName);
                // An unknown name is stored under the name as given; SharePoint throws
                // ArgumentException for a field the list lacks.
                string name = field == null ? fieldName : field.InternalName;
                data.Elements("Value").Where(v => (string)v.Attribute("Name") == name).Remove();
                if (value != null) data.Add(new XElement("Value", new XAttribute("Name", name), ToRaw(value)));
            }
        }

        public object this[Guid fieldId]
        {
            get { return this[FieldById(fieldId)]; }
            set { this[FieldById(fieldId)] = value; }
        }

        /// <summary>Saves the item to the list file (a new item gets the next ID); sets Created/Modified; folder items get their folder on disk.</summary>
        public void Update()
        {
            XDocument doc = List.Load();
            XElement items = doc.Root.Element("Items");
            if (items == null) doc.Root.Add(items = new XElement("Items"));
            string now = (string)ToRaw(DateTime.Now);
            XElement existing = items.Elements("Item").FirstOrDefault(e => (int)e.Attribute("ID") == ID);
            if (ID == 0 || existing == null)
            {
                if (ID == 0)
                {
                    int max = items.Elements("Item").Select(e => (int)e.Attribute("ID")).DefaultIfEmpty(0).Max();
                    data.SetAttributeValue("ID", Math.Max(max + 1, (int?)doc.Root.Attribute("NextId") ?? 1));
                    doc.Root.SetAttributeValue("NextId", ID + 1);
                    this["Created"] = now;
                }
                this["Modified"] = now;
                items.Add(new XElement(data));
            }
            else
            {
                this["Modified"] = now;
                existing.ReplaceWith(new XElement(data));
            }
            List.Save(doc);
            if (IsFolder) Directory.CreateDirectory(List.Web.PathOf(Url));
        }

        public void Delete()
        {
            XDocument doc = List.Load();
            doc.Root.Elements("Items").Elements("Item").Where(e => (int)e.Attribute("ID") == ID).Remove();
            List.Save(doc);
        }

        internal bool IsFolder => RawValue("FSObjType") == "1";

        internal string RawValue(string name)
        {
            if (name == "ID") return ID.ToString(CultureInfo.InvariantCulture);
            return data.Elements("Value").Where(v => (string)v.Attribute("Name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private string FieldById(Guid fieldId)
        {
            SPField field = Fields.Find(fieldId);
            if (field == null) throw new ArgumentException("Field not found: " + fieldId);
            return field.InternalName;
        }

        private static object ToRaw(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            var user = value as SPUser;
            if (user != null) return user.Id + ";#" + user.Name;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            SPListItem item = list.AddItem(folderUrl, underlyingObjectType);
            items.Add(item);
            return item;
        }

        /// <summary>Throws ArgumentException when the item is not in this collection.</summary>
        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist: " + id);
            return item;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class SPContentType
    {
        private readonly SPList list;
        private readonly XElement schema;

        internal SPContentType(SPList list, XElement schema)
        {
            this.list = list;
            this.schema = schema;
        }

        internal string Name => (string)schema.Attribute("Name");

        public SPContentTypeId Id => new SPContentTypeId((string)schema.Attribute("ID"));

        /// <summary>The list fields named by the content type's FieldRef elements (all list fields when it has none).</summary>
        public SPFieldCollection Fields
        {
            get
            {
                var refs = schema.Descendants("FieldRef").Select(r => (string)r.Attribute("Name")).ToList();
                return refs.Count == 0 ? list.Fields : list.Fields.Filter(f => refs.Contains(f.InternalName));
            }
        }

        public SPWeb ParentWeb => list.Web;
    }

    public class SPContentTypeCollection
    {
        private readonly List<SPContentType> types;

        internal SPContentTypeCollection(SPList list, IEnumerable<XElement> schemas)
        {
            types = schemas.Select(s => new SPContentType(list, s)).ToList();
        }

        /// <summary>Null when there is none.</summary>
        public SPContentType this[SPContentTypeId id] => types.FirstOrDefault(t => t.Id.Equals(id));

        /// <summary>By name; null when there is none.</summary>
        public SPContentType this[string name] => types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public struct SPContentTypeId
    {
        private readonly string id;

        /// <summary>Throws ArgumentException unless the id is "0x" followed by hex digits.</summary>
        public SPContentTypeId(string id)
        {
            if (id == null || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || !id.Substring(2).All(Uri.IsHexDigit))
                throw new ArgumentException("Invalid content type id: " + id);
            this.id = id.ToUpperInvariant().Replace("0X", "0x");
        }

        public override string ToString()
        {
            return id;
        }
    }
}
