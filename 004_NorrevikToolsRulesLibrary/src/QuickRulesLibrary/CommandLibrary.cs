/*
 * Holds the DateDiff rule command and the abstract base for submitting mapped form nodes to a
 * SharePoint list. DateDiff returns the gap between two dates, either as one TimeSpan component or
 * as a count of weekdays that skips weekends and optional holidays. PerformSubmit selects nodes
 * for a mapping and builds an update batch. It adds Delete methods for items recorded earlier but
 * no longer in the form, then hands the batch to a subclass's UploadListData. On success it adds
 * attachments, updates the form's item list and recurses into child mappings, using the uploaded
 * items as parents. Batch generation failures are collected in SubmitErrors rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using Norrevik.Tools.RulesLibrary.SharePoint;
using System.Web;
using Microsoft.Office.DocumentManagement.DocumentSets;

namespace Norrevik.Tools.RulesLibrary
{
    class DateDiff : CommandStarter
    {
        const string DATEDIFF_ERROR_DATE1_INVALID = "The first date is invalid.";
        const string DATEDIFF_ERROR_DATE2_INVALID = "The second date is invalid.";
        const string DATEDIFF_ERROR_COMPONENT_INVALID = "The component is invalid.";
        const string DATEDIFF_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays component must be used.";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    {"date1", "The start date"},
                    {"date2", "The date to subtract from date1"}
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    {"component", "(defaults to weekdays) Desired portion of the date difference (days | weekdays | hours | minutes | seconds | milliseconds | totaldays | totalhours | totalminutes | totalseconds | totalmilliseconds)"},
                    {"dsnamehol",  "If using /weekdays for component, can include a secondary data source for holidays to exclude. If provided, /component not required."},
                    {"xpathhol",  "If using /weekdays for component, can include an xpath with holidays to exclude. If provided /component not required"}
                };
            }
        }

        protected override ICommandResult Execute()
        {
            string date1Val = Commands.GetParamValue("date1", null);
            string date2Val = Commands.GetParamValue("date2", null);
            // The component defaults to weekdays and is matched case-insensitively in
            // GetComponent.
            string component = Commands.GetParamValue("component", "weekdays");
            string dsHol = Commands.GetParamValue("dsnamehol", null);
            string xpathHol = Commands.GetParamValue("xpathhol", null);

            DateTime date1 = DateHelper.ParseOrFail(date1Val, DATEDIFF_ERROR_DATE1_INVALID);
            DateTime date2 = DateHelper.ParseOrFail(date2Val, DATEDIFF_ERROR_DATE2_INVALID);
            XPathNodeIterator holidays = null;
            if (!String.IsNullOrEmpty(xpathHol))
            {
                // Holidays are selected before the component check, so a bad holiday XPath is
                // reported ahead of a wrong component. Holidays are only used when xpathhol is
                // given; dsnamehol alone has no effect.
                holidays = Commands.GetValidNodeSet(Commands.GetDataSource(dsHol), xpathHol, "Holidays node could not be selected.");
                if (component.ToLower() != "weekdays") { throw new RulesLibraryException(DATEDIFF_ERROR_INVALID_PARAM_COMBINATION); }
            }
            string resultCode = GetComponent(date1, date2, holidays, component);
            return CommandResult.Succeeded.WithResult(resultCode);
        }

        static string GetComponent(DateTime dt1, DateTime dt2, XPathNodeIterator holidays, string component)
        {
            // The difference is date1 minus date2, so a later date2 gives negative results.
            TimeSpan total = dt1.Subtract(dt2);

            switch (component.ToLower())
            {
                case "d":
                case "days":
                    // Days, Hours, Minutes, Seconds and Milliseconds are parts of the span, not
                    // totals. For 36 hours, days returns 1 and hours returns 12.
                    return total.Days.ToString();

                case "weekdays":
                    return GetWeekdays(dt1, dt2, holidays).ToString();

                case "h":
                case "hours":
                    return total.Hours.ToString();

                case "m":
                case "minutes":
                    return total.Minutes.ToString();

                case "s":
                case "seconds":
                    return total.Seconds.ToString();

                case "ms":
                case "milliseconds":
                    return total.Milliseconds.ToString();

                case "td":
                case "totaldays":
                    // Totals are fractional and use the invariant culture, so the decimal
                    // separator is always a dot. For 36 hours, totaldays returns 1.5 and
                    // totalhours returns 36.
                    return total.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);

                case "th":
                case "totalhours":
                    return total.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);

                case "tm":
                case "totalminutes":
                    return total.TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);

                case "ts":
                case "totalseconds":
                    return total.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

                case "tms":
                case "totalmilliseconds":
                    return total.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

                default:
                    throw new RulesLibraryException(DATEDIFF_ERROR_COMPONENT_INVALID);
            }
        }

        static int GetWeekdays(DateTime dt1, DateTime dt2, XPathNodeIterator holidays)
        {
            List<DateTime> holidaysList = DateHelper.GetHolidayList(holidays);

            int offset = 0;
            TimeSpan total = dt1.Subtract(dt2);
            // total.Days truncates toward zero, so a gap of 1.9 days walks only one day and time
            // of day is otherwise ignored.
            int daysLeft = total.Days;
            DateTime currDt = dt1;
            int sign = (daysLeft < 0) ? -1 : 1;
            while (daysLeft != 0)
            {
                // Steps from date1 toward date2, so date1 itself is never counted and the last day
                // reached is. Friday minus the previous Monday gives Thursday, Wednesday, Tuesday
                // and Monday, which is 4.
                currDt = currDt.AddDays(-1 * sign);
                // The holiday list matches only if it holds a DateTime equal to midnight of that
                // day. Each counted day adds sign, so a backward walk yields a negative count.
                if (!DateHelper.IsWeekendDay(currDt) && !holidaysList.Contains(currDt.Date)) { offset += sign; }
                daysLeft -= sign;
            }
            return offset;
        }
    }

    internal abstract class SharePointListSubmitter : Command
    {
        /// <summary>
        /// Collects batch generation errors instead of throwing, so one bad mapping does not abort
        /// the caller.
        /// </summary>
        internal List<string> SubmitErrors = new List<string>();
        protected abstract void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings);
        protected abstract SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings, IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch);
        protected abstract bool HasAttachments(string attachDsName, string attachXPath);

        protected SharePointListSubmitter()
        {
        }

        internal override void Run()
        {
            // This command is not run directly; submission starts through PerformSubmit.
            throw new NotSupportedException();
        }

        internal void PerformSubmit(Mapping mapping, SubmitToListSettings settings, IEnumerable<INodeWithId> baseNodes)
        {
            string idPath = SubmitToSharePointList.GetIdPath(mapping, settings.IDXPath);
            var mapNodesEnum = SelectNodesToMap(baseNodes, mapping).ToArray();
            // Skip if neither new nodes to map, nor previous nodes to delete
            var skipNullIdCheck = !mapping.BaseNode.Select("SharePointItems/SharePointItem").Count.Equals(0);
            if (!mapNodesEnum.Any() && !skipNullIdCheck) { return; }
            // The ID node check runs only when there are nodes to check.
            if (mapNodesEnum.Any()) { SubmitToSharePointList.CheckIdNode(idPath, mapNodesEnum); }
            string attchXPath = GetAttachmentXPath(mapping, settings.AttachSettings.XPath);
            // Attachment prerequisites are checked before any batch is built, so a missing ID path
            // fails before anything is uploaded.
            bool hasAttachments = CheckAttachmentPreReqs(attchXPath, settings.AttachSettings.DsName, idPath);

            XmlElement batch = null;
            try
            {
                batch = GenerateBatch.GenerateBatchElement(mapNodesEnum, Commands.FormHost.NamespaceManager, mapping,
                                                                       idPath, settings.Folder);
            }
            catch (Exception ex)
            {
                SubmitErrors.Add("Failed to generate new Batch from mapping. Error information: " + ex.Message);
                return;
            }

            // A null batch with nothing previously recorded means there is nothing to send.
            if (batch == null && !skipNullIdCheck) { return; }
            if (skipNullIdCheck) { batch = AddDeletesToBatch(mapping, mapNodesEnum, idPath, batch); }

            var listNameOrGuid = mapping.ListName.ListNameToUse;
            SharePointListUploadResult results = UploadListData(mapping, settings, mapNodesEnum, listNameOrGuid, idPath, batch);
            if (results.Success)
            {
                // Attachments, the form's item list and child mappings are handled only after a
                // successful upload. The upload result items carry the IDs these steps need.
                if (hasAttachments) { AddAttachments(listNameOrGuid, attchXPath, results.Items.OfType<INodeWithId>(), mapping, settings); }
                if (!string.IsNullOrEmpty(idPath) && null != mapping.BaseNode.SelectSingleNode("SharePointItems")) { SharePointCommon.UpdateFormItemList(mapNodesEnum.Select(n => n.Node), Commands.FormHost.NamespaceManager, idPath, mapping); }

                ProcessChildMappings(mapping, settings, results);
            }
        }

        private IEnumerable<ToMapNode> SelectNodesToMap(IEnumerable<INodeWithId> baseNodes, Mapping mapping)
        {
            // basePath must be nodes relative to baseNodes or the baseNode(mapping node).
            string path = mapping.HasBasePath ? mapping.BasePath : ".";
            // A base path of "." maps each base node itself. Every selected node is paired with
            // the ID of the base node it came from, so child items can refer to their parent.
            return baseNodes.SelectMany(n => GetNodes(n.Node, path).Select(n2 => new ToMapNode { ParentId = n.ID, Node = n2 }));
        }

        private void ProcessChildMappings(Mapping mapping, SubmitToListSettings settings,
                                                   SharePointListUploadResult result)
        {
            // Recurses once per child mapping, using this mapping's uploaded items as base nodes,
            // so the submit goes as deep as the mapping hierarchy.
            IEnumerable<Mapping> childMappings = settings.Mappings.GetChildMappings(mapping);
            IEnumerable<INodeWithId> baseNodes = result.Items.OfType<INodeWithId>();
            foreach (Mapping childMapping in childMappings)
            {
                PerformSubmit(childMapping, settings, baseNodes);
            }
        }

        private XmlElement AddDeletesToBatch(Mapping mapping, IEnumerable<ToMapNode> mapNodes, string idXPath, XmlElement batch)
        {
            // Create batch XmlElement if it does not exist
            if (null == batch)
            {
                // When only deletes are needed, a fresh Batch is created with OnError=Continue.
                XmlDocument doc = new XmlDocument();
                batch = doc.CreateElement("Batch");
                batch.SetAttribute("OnError", "Continue");
            }

            // Get item ids to delete
            var originalItemIds = mapping.BaseNode
                .Select("SharePointItems/SharePointItem/Id")
                .OfType<XPathNavigator>()
                .Select(n => n.Value);

            // Nodes without an ID node are dropped, so new items never count as found. Example:
            // recorded 1, 2, 3 and form IDs 1, 3 yield one Delete for 2.
            var foundItemIds = mapNodes.Select(n => Commands.GetNode(n.Node, idXPath))
                .Where(n => n != null).Select(n => n.Value);

            // Except also removes duplicate recorded IDs, so each missing ID is deleted once.
            var missingItemIds = originalItemIds.Except(foundItemIds);
            if (missingItemIds.Any())
            {
                // Create XmlWriter for appending Delete XML nodes to batch XmlElement
                using (var xmlWriter = batch.CreateNavigator().AppendChild())
                {
                    foreach (var id in missingItemIds)
                    {
                        WriteItemDelete(xmlWriter, id);
                    }
                }
            }
            return batch;
        }

        private static void WriteItemDelete(XmlWriter xWriter, string id)
        {
            // Writes Method ID=Delete Cmd=Delete containing Field Name=ID with the item ID as its
            // text. Every delete method carries the same ID attribute value.
            xWriter.WriteStartElement("Method");
            xWriter.WriteAttributeString("ID", "Delete");
            xWriter.WriteAttributeString("Cmd", "Delete");
            xWriter.WriteStartElement("Field");
            xWriter.WriteAttributeString("Name", "ID");
            xWriter.WriteValue(id);
            xWriter.WriteEndElement();
            xWriter.WriteEndElement();
        }

        private bool CheckAttachmentPreReqs(string attchXpath, string attchDsname, string idXPath)
        {
            bool hasAttachments = HasAttachments(attchDsname, attchXpath);
            if (hasAttachments)
            {
                // Attachments need an item ID, either from the mapping or from the command's ID
                // XPath; otherwise this throws.
                if (String.IsNullOrEmpty(idXPath))
                    throw new RulesLibraryException("Adding attachments requires specifying the ID either " +
                                                               "in the mapping or the command. ");
            }
            return hasAttachments;
        }

        protected static Uri GetListsUrl(string url)
        {
            // Only a missing trailing slash is added, so both "<site>" and "<site>/" become
            // "<site>/_vti_bin/lists.asmx".
            if (!url.EndsWith("/"))
                url += "/";
            return new Uri(url + "_vti_bin/lists.asmx");
        }

        private static string GetAttachmentXPath(Mapping mapping, string attchXpath)
        {
            // An explicit attachment XPath wins. Otherwise the first field flagged as an
            // attachment supplies it, and with neither the value stays null or empty.
            if (string.IsNullOrEmpty(attchXpath))
            {
                var attchField = mapping.GetFields().FirstOrDefault(n => n.IsAttachment);
                if (attchField != null)
                    attchXpath = attchField.XPath;
            }
            return attchXpath;
        }
    }
}
