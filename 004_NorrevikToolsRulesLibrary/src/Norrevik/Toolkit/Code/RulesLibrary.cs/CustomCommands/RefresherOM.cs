/*
 * Fetches the list data for a mapping with the SharePoint server object model. It builds a CAML
 * Where clause that matches every ID stored under the mapping's SharePointItems and queries the
 * list through SharePointCommon.PerformListAction. The resulting items are wrapped in
 * SharePointRefreshProcessorOM and passed to the base class's ProcessChanges. If the callback
 * never reaches ProcessChanges, a "nothing to refresh" error line is added to the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{

  
    internal class SharePointRefresherOM : SharePointListItemRefresher
    {
        protected override void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings, string id, IEnumerable<System.Xml.XPath.XPathNavigator> mappedNodes)
        {
            string listNameToUse = mapping.ListName.ListNameToUse;
            string listUrl = mapping.ListUrl;

            // The query is built before the list is opened, so the callback only has to run it.
            string queryXml = BuildIdCamlQuery(GetShpItemIds(mapping).ToList());

            bool succeeded = false;
            // succeeded is set only inside the callback after ProcessChanges returns, so it stays
            // false when GetItems gives null or the callback does not run.
            SharePointCommon.PerformListAction(listUrl, null, listNameToUse, list =>
              {
                  var query = new SPQuery
                                  {
                                      ItemIdQuery = true, 
                                      Query = queryXml
                                  };
                  var coll = list.GetItems(query);
                  if (null != coll)
                  {
                      var wrapper = new SharePointRefreshProcessorOM(coll);
                      
                      ProcessChanges(id, settings, mapping, wrapper, mappedNodes);
                      succeeded = true;
                  }
              });
            if (!succeeded)
            {
                ListRefreshReport.Append(string.Format(ERROR_FAILED_TO_REFRESH, REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
            }
        }

        /// <summary>
        /// The XML declaration is left out because the string is used as the SPQuery.Query
        /// fragment. With no IDs the result is an empty Where element.
        /// </summary>
        private static string BuildIdCamlQuery(List<string> shpItemIds)
        {
            var builder = new System.Text.StringBuilder();
            var settings = new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true
            };
            using (var writer = System.Xml.XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("Where");
                if (shpItemIds.Count > 0)
                {
                    WriteFilter(writer, shpItemIds, 0, shpItemIds.Count);
                }
                writer.WriteEndElement();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes one CAML equality test on the ID field, with the id text as a Number value.
        /// </summary>
        private static void WriteEqFilter(System.Xml.XmlWriter writer, string id)
        {
            writer.WriteStartElement("Eq");
            writer.WriteStartElement("FieldRef");
            writer.WriteAttributeString("Name", "ID");
            writer.WriteEndElement();
            writer.WriteStartElement("Value");
            writer.WriteAttributeString("Type", "Number");
            writer.WriteString(id);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Splits the id range in half and joins the halves with Or, so each Or has exactly two
        /// children. For three ids: half is 1, giving Or(Eq a, Or(Eq b, Eq c)). The nesting depth
        /// grows with the log of the count, not the count itself. A range of 0 writes nothing.
        /// </summary>
        private static void WriteFilter(System.Xml.XmlWriter writer, List<string> shpItemIds, int start, int range)
        {
            if (range == 1)
            {
                WriteEqFilter(writer, shpItemIds[start]);
            }
            else if (range > 1 )
            {
                var half = range / 2;
                writer.WriteStartElement("Or");
                WriteFilter(writer, shpItemIds, start, half);
                WriteFilter(writer, shpItemIds, start + half, range - half);
                writer.WriteEndElement();
            }
        }
    }
}
