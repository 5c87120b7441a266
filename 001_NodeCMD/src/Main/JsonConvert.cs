using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class JsonConvert
	{
		/*  JSON TO XML SCHEMA    
		 *  0) Elements may have a "type" attribute. If not, the attribute may be calculated.
		 *  1) Arrays are assigned a type="array" attribute + a child element corresponding to each item in the array.
		 *  2) Array children have the same name as their parent with "Item" appended.
		 *  3) Objects have a type="object" and a child corresponding to each key in the object.
		 *  4) When the key name is not a legal XML name, the target element gets the encoded key name
		 *  (or "_x0000_" if it cannot be encoded) and a "name" attribute corresponding to the original key name
		 *  to allow for proper translation back from XML to JSON.
		 *  5) Boolean, string, and number values have a type attribute corresponding to their appropriate type;
		 *  nulls have a null="true" attribute.
		 *  6) Strings, booleans, numbers, and nulls do not have child elements,
		 *  but instead hold their values in the element text.
		 */


		// Convert from XML into JSON.
		[System.Security.SecuritySafeCritical]
		internal static string FromXml(IXPathNavigable xml)
		{
			var obj = XmlToObject(xml.CreateNavigator());
			var serializer = new JavaScriptSerializer();
			return serializer.Serialize(obj);
		}

		private static object ConvertNumber(string value)
		{
			decimal d;
			return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out d)
				? (object)d
				: double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts XML nodes to strongly typed CLR objects
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
		private static object XmlToObject(XPathNavigator xml)
		{
			//nulls are encoded with "null" = true as an attribute
			if (xml.SelectSingleNode("@*[local-name() = 'null'][. = 'true' or . = 1]") != null)
			{
				return null;
			}
			//otherwise, we need to determine the type by either using the type attribute, or, if that's not specified,
			//checking to see if the node has children.
			var type = DetermineType(xml);
			switch (type)
			{
				case DataType.Array:
					return ToArray(xml);
				case DataType.Object:
					return ToObject(xml);
				case DataType.Number:
					return string.IsNullOrEmpty(xml.Value) ? null : ConvertNumber(xml.Value);
				case DataType.Boolean:
					return string.IsNullOrEmpty(xml.Value) ? null : (object)XmlConvert.ToBoolean(xml.Value);
				default:
					return xml.Value;
			}
		}

		private static Dictionary<string, object> ToObject(XPathNavigator xml)
		{
			var ret = new Dictionary<string, object>();
			// Allow for case sensitive keys, per JSON spec
			foreach (XPathNavigator node in xml.Select("*"))
			{
				String name = GetName(node);
				if (ret.ContainsKey(name))
				{
					throw new RulesLibraryException(string.Format(@"Objects cannot contain duplicate keys. Key found: ""{0}""", name));
				}
				ret.Add(name, XmlToObject(node));
			}
			return ret;
		}

		private static String GetName(XPathNavigator el)
		{
			XPathNavigator name = el.SelectSingleNode("@*[local-name() = 'name']");
			return name != null ? name.Value : el.LocalName;
		}

		private static IEnumerable<Object> ToArray(XPathNavigator xml)
		{
			return xml.Select("*").Cast<XPathNavigator>().Select(XmlToObject);
		}

		/// <summary>
		/// Determines whether or not an XML element represents an array, object, or value.
		/// </summary>
		private static DataType DetermineType(XPathNavigator xml)
		{
			var typeAttr = xml.SelectSingleNode("@*[local-name() = 'type']");
			if (typeAttr != null) // Type attribute is specified, use that.
			{
				switch (typeAttr.Value.ToLowerInvariant())
				{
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
			//Type isn't specified, infer from structure: if there are no children, we're looking at a string, otherwise an object.
			return xml.Select("*").Count > 0 ? DataType.Object : DataType.String;
		}

		// Convert from JSON to XML
		internal static IXPathNavigable ToXml(string json, string rootName = null)
		{
			if (string.IsNullOrEmpty(rootName)) rootName = "root";
			var obj = DeserializeJson(json); // deserialize JSON string into structure of dictionaries, arrays
			var doc = new XmlDocument();
			var docNav = doc.CreateNavigator();
			using (XmlWriter writer = docNav.AppendChild())
			{
				writer.WriteStartElement(rootName);
				ObjectToXml(writer, "", obj);
				writer.WriteEndElement();
			}
			return doc.DocumentElement;
		}

		[System.Security.SecuritySafeCritical]
		private static object DeserializeJson(String json)
		{
			var serializer = new JavaScriptSerializer();
			try
			{
				return serializer.DeserializeObject(json);
			}
			catch (Exception) //convert deserialization errors to rules library exception.
			{
				throw new RulesLibraryException("The specified value is not valid JSON.");
			}
		}

		/// <summary>
		/// Encodes an element name for an XML element. If this is not possible, returns "_x0000_".
		/// </summary>
		private static String GetElementName(String name)
		{
			var working = XmlConvert.EncodeLocalName(name);
			return String.IsNullOrEmpty(working) ? "_x0000_" : working;
		}

		private static void ObjectToXml(XmlWriter writer, String name, Object o)
		{
			if (o == null)
			{
				writer.WriteAttributeString("null", "true");
				return;
			}
			if (o is bool)
			{
				writer.WriteAttributeString("type", "boolean");
				writer.WriteValue(o);
				return;
			}
			if (o is String)
			{
				writer.WriteAttributeString("type", "string");
				writer.WriteValue(o);
				return;
			}
			if (o is int || o is decimal || o is long || o is double)
			{
				writer.WriteAttributeString("type", "number");
				writer.WriteValue(o);
				return;
			}
			var dictionary = o as Dictionary<String, Object>;
			if (dictionary != null)
			{
				writer.WriteAttributeString("type", "object");
				WriteObject(writer, dictionary);
				return;
			}
			var objArray = o as Object[];
			if (objArray != null)
			{
				writer.WriteAttributeString("type", "array");
				WriteArray(writer, name, objArray);
				return;
			}
		}

		private static void WriteItem(XmlWriter writer, String name, Object value, bool includeNameAttr)
		{
			var elName = GetElementName(name);
			writer.WriteStartElement(elName);
			// Add "name" attribute if the original string is not encodable
			if (includeNameAttr && !elName.Equals(name, StringComparison.InvariantCulture))
			{
				writer.WriteAttributeString("name", name);
			}
			ObjectToXml(writer, name, value);
			writer.WriteEndElement();
		}

		private static void WriteArray(XmlWriter writer, String parentName, Object[] arr)
		{
			var childName = parentName + "Item";
			foreach (Object child in arr)
			{
				WriteItem(writer, childName, child, false);
			}
		}

		private static void WriteObject(XmlWriter writer, Dictionary<String, Object> o)
		{
			foreach (var kv in o.OrderBy(kv => kv.Key))
			{
				WriteItem(writer, kv.Key, kv.Value, true);
			}
		}

	}

}
