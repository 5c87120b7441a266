/*
 * Copies or moves every node selected by a source XPath to a position relative to a single
 * destination node. Subclasses choose Copy or Move through Action and supply the parameter
 * descriptions. Execute fixes the list of source nodes, resolves the destination, and then, with
 * auto update disabled, inserts each node in turn. GetInsertAction(string) builds an InsertAction
 * that inserts through GetInsertAction(XPathNavigator, string) and then reselects the new node
 * with the path from GetInsertedNodeSelectionPath, so both switches must stay in step on the four
 * location values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class CopyMove : CommandStarter
    {
        /// <summary>
        /// Inserts toInsert relative to referenceNode and returns a navigator on the node that was
        /// just inserted.
        /// </summary>
        private delegate XPathNavigator InsertAction(XPathNavigator referenceNode, XPathNavigator toInsert);

        private const string PARAM_LOCATION = "location";
        
        /// <summary>
        /// The four accepted /location values; any other value throws ERROR_INVALID_LOCATION when
        /// the first insert is attempted.
        /// </summary>
        private const string LOCATION_FIRST_CHILD = "firstChild";
        private const string LOCATION_LAST_CHILD = "lastChild";
        private const string LOCATION_BEFORE = "before";
        private const string LOCATION_AFTER = "after";

        private const string ERROR_INSERT_FAIL = "An error occurred trying to add the node to the specified location.";
        private const string ERROR_REMOVE_ORIGINAL_FAIL = "An error occurred trying to delete the node being moved.";

        private static string LocationDescription = string.Format("The location relative to the destination node where the node should be inserted ({0}, {1}, {2}, or {3})", LOCATION_FIRST_CHILD, LOCATION_LAST_CHILD, LOCATION_BEFORE, LOCATION_AFTER);

        private static readonly string ERROR_INVALID_LOCATION = string.Format("Invalid location value. Allowed values are {0}, {1}, {2}, and {3}.", LOCATION_FIRST_CHILD, LOCATION_LAST_CHILD, LOCATION_BEFORE, LOCATION_AFTER);

        protected enum NodeMoveAction
        {
            Move,
            Copy
        }

        /// <summary>
        /// Move deletes each source node right after its copy is inserted; Copy leaves the source
        /// in place.
        /// </summary>
        protected abstract NodeMoveAction Action { get; }

        protected abstract string SourceDsDescription { get; }
        protected abstract string SourcePathDescription { get; }
        protected abstract string DestDsDescription { get; }
        protected abstract string DestPathDescription { get; }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    {PARAM_SOURCEPATH, SourcePathDescription},
                    {PARAM_DESTPATH, DestPathDescription}
                };
            }
        }

        /// <summary>
        /// Only the two paths are required; in Execute, omitted data source names stay null when
        /// passed to GetDataSource, and the location defaults to lastChild.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    {PARAM_SOURCEDS, SourceDsDescription},
                    {PARAM_DESTDS, DestDsDescription},
                    {PARAM_LOCATION, LocationDescription}
                };
            }
        }

        protected override ICommandResult Execute()
        {
            var sourceDS = Commands.GetParamValue(PARAM_SOURCEDS, null);
            var sourcePath = Commands.GetParamValue(PARAM_SOURCEPATH, null);
            var destDS = Commands.GetParamValue(PARAM_DESTDS, null);
            var destPath = Commands.GetParamValue(PARAM_DESTPATH, null);
            var location = Commands.GetParamValue(PARAM_LOCATION, LOCATION_LAST_CHILD);

            var sourceNodeIterator = Commands.GetValidNodeSet(Commands.GetDataSource(sourceDS), sourcePath, ERROR_FAILED_TO_SELECT_SOURCE);
            // The selection is copied into a list before any insert or delete, so the set to
            // process is fixed before the document changes. An empty selection inserts nothing,
            // never checks the location, and still reports success.
            var sourceNodes = sourceNodeIterator.OfType<XPathNavigator>().ToList();

            var destNode = Commands.GetValidNode(Commands.GetDataSource(destDS), destPath, ERROR_FAILED_TO_SELECT_DESTINATION);

            Commands.DisableAutoUpdate(() =>
            {
                foreach (var sourceNode in sourceNodes)
                {
                    //should be OK to reference destNode here since we're disabling auto update.
                    destNode = Commands.TryFunction(() => GetInsertAction(location).Invoke(destNode, sourceNode), ERROR_INSERT_FAIL);

                    // destNode now points at the node just inserted, and switching to after places
                    // each later node directly behind the previous one, which keeps source order:
                    // with sources a, b, c and firstChild, a becomes the first child, b follows a,
                    // and c follows b.
                    location = LOCATION_AFTER;

                    if (Action == NodeMoveAction.Move)
                    {
                        // The original is deleted only after the insert call for it has returned.
                        Commands.TryAction(sourceNode.DeleteSelf, ERROR_REMOVE_ORIGINAL_FAIL);
                    }
                }
            });

            return new CommandResult
            {
                Result = string.Empty,
                Success = SuccessValue.True
            };
        }

        /// <summary>
        /// Returns an XPath, relative to the reference node, that finds the node just inserted.
        /// firstChild gives node()[1], lastChild gives node()[last()], and before and after give
        /// the adjacent preceding or following sibling.
        /// </summary>
        private static string GetInsertedNodeSelectionPath(string location)
        {
            switch (location)
            {
                case LOCATION_FIRST_CHILD:
                    return "node()[1]";
                case LOCATION_LAST_CHILD:
                    return "node()[last()]";
                case LOCATION_BEFORE:
                    return "preceding-sibling::node()[1]";
                case LOCATION_AFTER:
                    return "following-sibling::node()[1]";
                default:
                    throw new RulesLibraryException(ERROR_INVALID_LOCATION);
            }
        }

        /// <summary>
        /// Returns the insert method of a clone, so the caller's navigator is never moved. For
        /// firstChild the clone steps to the existing first child and inserts before it; when the
        /// destination has no children, it falls through to AppendChild, which gives the same
        /// position.
        /// </summary>
        private static Action<XPathNavigator> GetInsertAction(XPathNavigator destination, string location)
        {
            var navigator = destination.Clone();

            switch (location)
            {
                case LOCATION_FIRST_CHILD:
                    if (navigator.MoveToFirstChild())
                    {
                        return navigator.InsertBefore;
                    }
                    break;
                case LOCATION_LAST_CHILD:
                    return navigator.AppendChild;
                case LOCATION_BEFORE:
                    return navigator.InsertBefore;
                case LOCATION_AFTER:
                    return navigator.InsertAfter;
                default:
                    throw new RulesLibraryException(ERROR_INVALID_LOCATION);
            }

            return navigator.AppendChild;
        }

        /// <summary>
        /// The reselection runs from referenceNode, the uncloned destination, so for firstChild
        /// node()[1] finds the node just placed in front of the old first child.
        /// </summary>
        private static InsertAction GetInsertAction(string location)
        {
            return (referenceNode, toInsert) =>
                {
                    GetInsertAction(referenceNode, location)(toInsert);
                    return referenceNode.SelectSingleNode(GetInsertedNodeSelectionPath(location));
                };
        }
    }
}
