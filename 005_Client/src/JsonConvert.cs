/*
 * Converts between JSON text and an XML shape that records JSON types in attributes. ToXml parses
 * JSON with JavaScriptSerializer and writes each value as an element marked type "object",
 * "array", "string", "number" or "boolean", or marked null="true". FromXml walks such XML back
 * into dictionaries, sequences and scalars and serializes them. Keys that are not valid XML names
 * are encoded for the element name and kept verbatim in a name attribute, which GetName prefers
 * when reading back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class JsonConvert
    {
        [System.Security.SecuritySafeCritical]
        internal static string FromXml(IXPathNavigable xml) {
            var converted = XmlToObject(xml.CreateNavigator());
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Serialize(converted);
        }

        private static object ConvertNumber(string value) {
            decimal resultAsDec;
            // Decimal is tried first to keep exact digits. NumberStyles.Number allows no exponent,
            // so "1.5e3" falls through to double.Parse and becomes 1500.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out resultAsDec) ? (object)resultAsDec : (object)double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static object XmlToObject(XPathNavigator xml) {
            
            // A null attribute in any namespace with value true or 1 makes the element a JSON
            // null, before its type is looked at.
            var isNull = xml.SelectSingleNode("@*[local-name() = 'null'][. = 'true' or . = 1]") != null;

            if (isNull)
                return null;

            var type = DetermineType(xml);

            switch (type) {
                case DataType.Array:
                    return ToArray(xml);
                case DataType.Object:
                    return ToObject(xml);
                case DataType.Number:
                    // An empty number or boolean element becomes null rather than failing to
                    // parse.
                    return string.IsNullOrEmpty(xml.Value) ? null : ConvertNumber(xml.Value);
                case DataType.Boolean:
                    return string.IsNullOrEmpty(xml.Value) ? null : (object)XmlConvert.ToBoolean(xml.Value);
                default:
                    return xml.Value;
            }
        }

        private static Dictionary<string, object> ToObject(XPathNavigator xml) {
            var result = new Dictionary<string, object>();
            var children = xml.Select("*");

            foreach (XPathNavigator child in children) {
                var name = GetName(child);
                // Two child elements that resolve to the same key are rejected instead of one
                // replacing the other.
                if (result.ContainsKey(name))
                    throw new RulesLibraryException(string.Format(@"Objects cannot contain duplicate keys. Key found: ""{0}""", name));

                result.Add(name, XmlToObject(child));
            }

            return result;
        }

        private static string GetName(XPathNavigator el) {
            var name = el.SelectSingleNode("@*[local-name() = 'name']");

            // When present, the name attribute holds the original key; otherwise the element's
            // local name serves as the key.
            return name != null ? name.Value : el.LocalName;
        }

        private static IEnumerable<object> ToArray(XPathNavigator xml) {
            return from XPathNavigator child in xml.Select("*")
                   select XmlToObject(child);
        }

        private static DataType DetermineType(XPathNavigator xml) {
            // An explicit type attribute in any namespace decides the type, and an unknown type
            // value falls back to string.
            var typeAttr = xml.SelectSingleNode("@*[local-name() = 'type']");

            if (typeAttr != null) {
                switch (typeAttr.Value.ToLowerInvariant()) {
                    case "array":
                        return DataType.Array;
                    case "object":
                        return DataType.Object;
                    case "number":
                        return DataType.Number;
                    case "boolean":
                        return DataType.Boolean;
                    default:
                        return DataType.String;
                }
            }
            else {
                var children = xml.Select("*");
                // Without a type attribute, any element child makes the node an object, so untyped
                // <a><b>1</b></a> converts to {"b":"1"}; otherwise its text becomes a string.
                return children.Count > 0 ? DataType.Object : DataType.String;
            }
        }

        internal static IXPathNavigable ToXml(string json, string rootName = null) {
            if (string.IsNullOrEmpty(rootName))
                rootName = "root";

            var parsed = DeserializeJson(json);
            var resultDoc = new XmlDocument();

            using (var writer = resultDoc.CreateNavigator().AppendChild()) {
                writer.WriteStartElement(rootName);
                ObjectToXml(writer, "", parsed);
                writer.WriteEndElement();
            }

            // The returned node is the root element, named rootName or "root", and its type
            // attribute describes the whole JSON value.
            return resultDoc.DocumentElement;
        }

        [System.Security.SecuritySafeCritical]
        private static object DeserializeJson(string json) {
            var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            try {
                return jss.DeserializeObject(json);
            } catch (Exception) {
                // Any parse failure is replaced by a single library exception, and the
                // serializer's own message is dropped.
                throw new RulesLibraryException("The specified value is not valid JSON.");
            }
        }

        private static string GetElementName(string name) {
            var n = XmlConvert.EncodeLocalName(name);
            // EncodeLocalName escapes characters that are not allowed in XML names, so "first
            // name" becomes "first_x0020_name"; an empty key, which encodes to nothing, gets
            // "_x0000_".
            return string.IsNullOrEmpty(n) ? "_x0000_" : n;
        }

        private static void ObjectToXml(XmlWriter writer, string name, object o) {
            if (o == null) {
                writer.WriteAttributeString("null", "true");
                return;
            }

            if (o is bool) {
                writer.WriteAttributeString("type", "boolean");
                writer.WriteValue(o);
                return;
            } else if (o is string) {
                writer.WriteAttributeString("type", "string");
                writer.WriteValue(o);
                return;
            } else if (o is int || o is decimal || o is long || o is double) {
                writer.WriteAttributeString("type", "number");
                writer.WriteValue(o);
                return;
            }

            var obj = o as Dictionary<string, object>;
            if (obj != null) {
                writer.WriteAttributeString("type", "object");
                WriteObject(writer, obj);
                return;
            }

            var arrObj = o as Object[];
            if (arrObj != null) {
                writer.WriteAttributeString("type", "array");
                WriteArray(writer, name, arrObj);
                return;
            }
        }

        private static void WriteItem(XmlWriter writer, string name, object value, bool includeNameAttr) {
            var escapedName = GetElementName(name);

            writer.WriteStartElement(escapedName);

            // The name attribute is written only for object members whose key changed during
            // encoding, and never for array items.
            if (includeNameAttr && !escapedName.Equals(name, StringComparison.InvariantCulture)) {
                writer.WriteAttributeString("name", name);
            }

            ObjectToXml(writer, name, value);

            writer.WriteEndElement();
        }

        private static void WriteArray(XmlWriter writer, string parentName, object[] arr) {
            // Array items are named after their parent key plus "Item": items of "tags" become
            // <tagsItem>, and a top-level array gives <Item> elements.
            var arrayItemName = parentName + "Item";

            foreach (var item in arr)
                WriteItem(writer, arrayItemName, item, false);
        }

        private static void WriteObject(XmlWriter writer, Dictionary<string, object> o) {
            // Members are written sorted by key, so the XML order need not follow the JSON order.
            foreach (var kv in o.OrderBy(kv => kv.Key))
                WriteItem(writer, kv.Key, kv.Value, true);
        }
    }
}
