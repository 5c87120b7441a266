using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	internal class JsonConvert
	{
		[System.Security.SecuritySafeCritical]
		internal static string FromXml(IXPathNavigable xml)
		{
			object toSeralize = XmlToObject(xml.CreateNavigator());
			var serializer = new JavaScriptSerializer();
			return serializer.Serialize(toSeralize);
		}
		#region Convert XML to JSON
		/// <summary>
		/// Converts a numeric string to a decimal, or to a double if it does not fit a decimal
		/// </summary>
		/// <param name="value">The numeric text to convert</param>
		/// <returns>The converted number</returns>
		private static object ConvertNumber(string value)
		{
			decimal result;
			if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			return double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts an XML node to a matching native .NET type
		/// </summary>
		/// <param name="xml">The XML element to serialize</param>
		/// <returns>A corresponding .NET native object representation of the node</returns>
		private static object XmlToObject(XPathNavigator xml)
		{
			if(xml.SelectSingleNode("@*[local-name() = 'null'][. = 'true' or . = 1]") != null)
			{
				return null;
			}
			switch(DetermineType(xml))
			{
				case DataType.Array:
					return ToArray(xml);
				case DataType.Object:
					return ToObject(xml);
				case DataType.Number:
					//empty nodes are handled as empty strings
					return string.IsNullOrEmpty(xml.Value) ? null : ConvertNumber(xml.Value);
				case DataType.Boolean:
					return string.IsNullOrEmpty(xml.Value) ? null : (object)XmlConvert.ToBoolean(xml.Value);
				default:
					return xml.Value;
			}
		}
		/// <summary>
		/// Converts an XML element to a JSON element
		/// </summary>
		/// <param name="xml">The xml element to convert</param>
		/// <returns>A dictionary (serializable as a JSON object) representing the element</returns>
		private static Dictionary<string, object> ToObject(XPathNavigator xml)
		{
			var dict = new Dictionary<string, object>();
			var children = xml.Select("*");
			foreach(XPathNavigator child in children)
			{
				var name = GetName(child);
				if(dict.ContainsKey(name)) 
				{ 
				  throw new RulesLibraryException(string.Format("Objects cannot contain duplicate keys. Key found: \"{0}\"", name));
				}
				dict.Add(name, XmlToObject(child));
			}
			return dict;
		}

		/// <summary>
		/// Determines the name attribute that should be used, if present
		/// </summary>
		/// <param name="el"></param>
		/// <returns></returns>
		private static string GetName(XPathNavigator el)
		{
			var nameAttr = el.SelectSingleNode("@*[local-name() = 'name']");
			if(nameAttr != null)
			{
				return nameAttr.Value;
			}
			return el.LocalName;
		}
		
		/// <summary>
		/// Converts an XML element to a JSON array
		/// </summary>
		/// <param name="xml">The XML element to convert</param>
		/// <returns>A list (serializable as a JSON array), containing the converted items</returns>
		private static IEnumerable<object> ToArray(XPathNavigator xml)
		{
			return xml.Select("*").Cast<XPathNavigator>().Select(XmlToObject);
		}
		
		/// <summary>
		/// Determines what .NET type should be used to represent an element from an XML document.
		/// Will use the "type" attribute if present. Otherwise, empty elements are treated as strings,
		/// and all others are objects.
		/// </summary>
		/// <param name="xml">The XML element to analyze</param>
		/// <returns>What .NET type should be used to represent the element</returns>
		private static DataType DetermineType(XPathNavigator xml)
		{
			var typeAttribute = xml.SelectSingleNode("@*[local-name() = 'type']");
			if(typeAttribute != null)
			{
				switch(typeAttribute.Value.ToLowerInvariant())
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
			var children = xml.Select("*");
			//no overridden type - use default behavior
			return children.Count > 0? DataType.Object : DataType.String;
		}
		#endregion
		
		#region Convert JSON to XML
		/// <summary>
		/// Converts a JSON string to XML.
		/// </summary>
		/// <param name="json">The JSON string to convert to XML</param>
		/// <param name="rootName"></param>
		/// <returns>The XML representation of the JSON object (should be an xmlElement at the topmost level)</returns>
		internal static IXPathNavigable ToXml(string json, string rootName = null)
		{
			if (string.IsNullOrEmpty(rootName))
			{
				rootName = "root";
			}
			
			object obj = DeserializeJson(json);
			var outDoc = new XmlDocument();
			using (var xw = outDoc.CreateNavigator().AppendChild())
			{
				xw.WriteStartElement(rootName);
				ObjectToXml(xw, "", obj);
				xw.WriteEndElement();
			}
			
			return outDoc.DocumentElement;
		}
		
		/// <summary>
		/// Deserializes a JSON-formatted string into managed objects
		/// </summary>
		/// <param name="json">The JSON to deserialize</param>
		/// <returns>The objects represented by the JSON provided (could be any valid object type)</returns>
		[System.Security.SecuritySafeCritical]
		private static object DeserializeJson(string json)
		{
			var serializer = new JavaScriptSerializer();
			try
			{
				return serializer.DeserializeObject(json);
			}
			catch (System.Exception)
			{
				throw new RulesLibraryException("The specified value is not valid JSON.");
			}
		}
		
		/// <summary>
		/// Gets a value that can be used as an xmlelement's name that will be XML-valid
		/// </summary>
		/// <param name="name">The name that should be used (will be converted as necessary to be valid)</param>
		/// <returns>The converted name that can be used in an XML document</returns>
		private static string GetElementName(string name)
		{
			var encoded = XmlConvert.EncodeLocalName(name);
			if(string.IsNullOrEmpty(encoded))
			{
				return "_x0000_";
			}
			return encoded;
		}
		
		/// <summary>
		/// Converts a managed object (expressed as a .NET dynamic) to the corresponding XML
		/// </summary>
		/// <param name="writer">The XML writer to which elements should be appended</param>
		/// <param name="name">The name of the element being created</param>
		/// <param name="o">the managed object that should be converted to XML</param>
		private static void ObjectToXml(XmlWriter writer, string name, object o)
		{
			if(o == null)
			{
				writer.WriteAttributeString("null", "true");
				return;
			}
			if(o is bool)
			{
				writer.WriteAttributeString("type", "boolean");
				writer.WriteValue(o);
			}
			else if(o is string)
			{
				writer.WriteAttributeString("type", "string");
				writer.WriteValue(o);
			}
			else if(o is int || o is decimal || o is long || o is double)
			{
				writer.WriteAttributeString("type", "number");
				writer.WriteValue(o);
			}
			else
			{
				var dict = o as Dictionary<string, object>;
				if(dict != null)
				{
					writer.WriteAttributeString("type", "object");
					WriteObject(writer, dict);
				}
				else
				{
					var arr = o as object[];
					if(arr != null)
					{
						writer.WriteAttributeString("type", "array");
						WriteArray(writer, name, arr);
					}
				}
			}
		}
		
		/// <summary>
		/// Write an XML element containing the data contained in the value as the text of the element
		/// </summary>
		/// <param name="writer">The XML writer to which the element should be written (current node is an appropriate parent element)</param>
		/// <param name="name">The name that the element should have</param>
		/// <param name="value">The value that should be written as the content of the element</param>
		private static void WriteItem(XmlWriter writer, string name, object value, bool includeNameAttr)
		{
			var elementName = GetElementName(name);
			writer.WriteStartElement(elementName);
			if(includeNameAttr && !elementName.Equals(name, System.StringComparison.InvariantCulture))
			{
				writer.WriteAttributeString("name", name);
			}
			ObjectToXml(writer, name, value);
			writer.WriteEndElement();
		}
		
		/// <summary>
		/// Outputs an XML element corresponding to an array
		/// </summary>
		/// <param name="writer">An XML writer to which all the items should be written (current node is an appropriate parent element)</param>
		/// <param name="parentName">The name of the property storing the items, used to determine the name to be given to child elements</param>
		/// <param name="arr">The array of objects that should be served as JSON data</param>
		private static void WriteArray(System.Xml.XmlWriter writer, string parentName, object[] arr)
		{
			var itemName = parentName + "Item";
			foreach(var value in arr)
			{
				WriteItem(writer, itemName, value, false);
			}
		}
		
		/// <summary>
		/// Outputs an XML element corresponding to an object
		/// </summary>
		/// <param name="writer">A writer to which an XML element should be written (current node is an appropriate parent element)</param>
		/// <param name="o">The object that should be converted to JSON</param>
		private static void WriteObject(XmlWriter writer, Dictionary<string, object> o)
		{
			foreach(var item in o.OrderBy(kv => kv.Key)) //sort to make serialization predictable and to make unit testing possible
			{
					WriteItem(writer, item.Key, item.Value, true);
			}
		}
		
		#endregion
	}
}
