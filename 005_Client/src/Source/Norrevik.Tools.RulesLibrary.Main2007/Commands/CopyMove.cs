/*
 * Copies or moves the nodes selected by one XPath in a data source to a position relative to a
 * single destination node, which may be in another data source. Execute reads the paths and the
 * location, takes a snapshot of the source nodes, and then inserts them one at a time. After the
 * first insert, each node goes after the one inserted before it, so the nodes keep their document
 * order at the destination. The Move and Copy subclasses differ only in Action, which decides
 * whether each source node is deleted after its copy is inserted, and in the help text for the
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Used for common processing for the Copy and Move commands.
    /// </summary>
    internal abstract class CopyMove : CommandStarter
    {
        private const string PARAM_LOCATION = "location";
        private const string LOCATION_FIRST_CHILD = "firstChild";
        private const string LOCATION_LAST_CHILD = "lastChild";
        private const string LOCATION_BEFORE = "before";
        private const string LOCATION_AFTER = "after";
        /// <summary>
        /// Help text for the optional location parameter; when the parameter is absent, Execute
        /// uses lastChild.
        /// </summary>
        private static string LocationDescription = "The location relative to the destination node where the node should be inserted (" +
            LOCATION_FIRST_CHILD + ", " +
            LOCATION_LAST_CHILD + ", " +
            LOCATION_BEFORE + ", or " +
            LOCATION_AFTER + ")";

        /// <summary>
        /// Built with string.Format, so it is static readonly rather than const; it is thrown for
        /// any location other than the four constants.
        /// </summary>
        private static readonly string ERROR_INVALID_LOCATION = string.Format("Invalid location value. Allowed values are {0}, {1}, {2}, and {3}.",
            LOCATION_FIRST_CHILD,
            LOCATION_LAST_CHILD,
            LOCATION_BEFORE,
            LOCATION_AFTER
            );
        private const string ERROR_INSERT_FAIL = "An error occurred trying to add the node to the specified location.";
        private const string ERROR_REMOVE_ORIGINAL_FAIL = "An error occurred trying to delete the node being moved.";

        /// <summary>
        /// Move deletes each source node after its copy is inserted; Copy leaves the source nodes
        /// in place.
        /// </summary>
        protected enum NodeMoveAction { Move, Copy }

        protected abstract NodeMoveAction Action { get; }

        protected abstract string SourceDsDescription { get; }
        protected abstract string SourcePathDescription { get; }
        protected abstract string DestDsDescription { get; }
        protected abstract string DestPathDescription { get; }

        protected override ICommandResult Execute()
        {
            String srcDsName = GetParamValue(PARAM_SOURCEDS, null);
            String srcPath = GetParamValue(PARAM_SOURCEPATH, null);
            String dstDsName = GetParamValue(PARAM_DESTDS, null);
            String dstPath = GetParamValue(PARAM_DESTPATH, null);

            string location = GetParamValue(PARAM_LOCATION, LOCATION_LAST_CHILD);

            // ToList collects the whole selection before any insert or delete runs, so the edits
            // made inside the loop can't change which nodes are processed.
            var iter = GetValidNodeSet(GetDataSource(srcDsName), srcPath, ERROR_FAILED_TO_SELECT_SOURCE);
            var sourceNodes = iter.OfType<XPathNavigator>().ToList();
            XPathNavigator destNode = GetValidNode(GetDataSource(dstDsName), dstPath, ERROR_FAILED_TO_SELECT_DESTINATION);

            DisableAutoUpdate(() =>
            {
                // Example: sources A, B and C, location firstChild, and a destination D whose only
                // child is x. A goes before x and destNode becomes A; the location is then after,
                // so B lands after A and C after B, leaving D with A, B, C, x.
                foreach (XPathNavigator sourceNode in sourceNodes)
                {
                    // destNode is replaced by the node just inserted, which becomes the reference
                    // for the next source node. An invalid location throws only here, so with an
                    // empty source selection it is never checked.
                    destNode = TryFunction(() => GetInsertAction(location)(destNode, sourceNode), ERROR_INSERT_FAIL);
                    location = LOCATION_AFTER;
                    // For Move, the original is deleted only after its copy has been inserted; a
                    // failure in either step is reported with its own message.
                    if (Action == NodeMoveAction.Move)
                    {
                        TryAction(() => sourceNode.DeleteSelf(), ERROR_REMOVE_ORIGINAL_FAIL);
                    }
                }
            });

            // Reached only when every insert and delete has completed; the result text is empty.
            return new CommandResult() {
                Result = string.Empty,
                Success = SuccessValue.True
            };
        }

        /// <summary>
        /// Returns an XPath, evaluated from the reference node, that selects the node just
        /// inserted. For example, after an insert before D, preceding-sibling::node()[1] taken from
        /// D is the new node.
        /// </summary>
        private static string GetInsertedNodeSelectionPath(string location)
        {
            switch (location)
            {
                case LOCATION_FIRST_CHILD: return "node()[1]";
                case LOCATION_LAST_CHILD: return "node()[last()]";
                case LOCATION_BEFORE: return "preceding-sibling::node()[1]";
                case LOCATION_AFTER: return "following-sibling::node()[1]";
                default: throw new RulesLibraryException(ERROR_INVALID_LOCATION);
            }
        }

        private static Action<XPathNavigator> GetInsertAction(XPathNavigator destination, string location)
        {
            // The insert runs on a clone so that destination stays where it is, because the caller
            // evaluates the selection path from it afterwards. Without the clone, MoveToFirstChild
            // would shift that starting point onto the old first child.
            XPathNavigator clonedDest = destination.Clone();
            switch (location)
            {
                case LOCATION_FIRST_CHILD:
                    // If there is a first child, inserting before it makes the new node first; if
                    // there are no children, appending gives the same position.
                    if (clonedDest.MoveToFirstChild())
                    {
                        return clonedDest.InsertBefore;
                    }
                    else
                    {
                        return clonedDest.AppendChild;
                    }
                case LOCATION_LAST_CHILD: return clonedDest.AppendChild;
                case LOCATION_BEFORE: return clonedDest.InsertBefore;
                case LOCATION_AFTER: return clonedDest.InsertAfter;
                default: throw new RulesLibraryException(ERROR_INVALID_LOCATION);
            }
        }

        /// <summary>
        /// Inserts toInsert relative to referenceNode and returns a navigator on the inserted node.
        /// </summary>
        delegate XPathNavigator InsertAction(XPathNavigator referenceNode, XPathNavigator toInsert);

        private static InsertAction GetInsertAction(string location)
        {
            // The location is checked when the returned delegate runs, not when it is created.
            return (referenceNode, toInsert) =>
            {
                GetInsertAction(referenceNode, location)(toInsert);
                return referenceNode.SelectSingleNode(GetInsertedNodeSelectionPath(location));
            };
        }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet() {
                    {PARAM_SOURCEPATH, SourcePathDescription},
                    {PARAM_DESTPATH, DestPathDescription}
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet() {
                    {PARAM_SOURCEDS, SourceDsDescription},
                    {PARAM_DESTDS, DestDsDescription},
                    {PARAM_LOCATION, LocationDescription}
                };
            }
        }
    }

    /// <summary>
    /// Inserts the selected nodes at the destination, then deletes the originals.
    /// </summary>
    internal class Move : CopyMove
    {
        protected override NodeMoveAction Action
        {
            get { return NodeMoveAction.Move; }
        }

        protected override string SourceDsDescription { get { return "The name of the data source from which the node should be move."; } }

        protected override string SourcePathDescription { get { return "The xpath of the node to move"; } }

        protected override string DestDsDescription { get { return "The name of the data source to which the node should be moved"; } }

        protected override string DestPathDescription { get { return "The XPath of the location where the node should be moved"; } }
    }

    /// <summary>
    /// Inserts copies of the selected nodes and leaves the originals in place.
    /// </summary>
    internal class Copy : CopyMove
    {
        protected override NodeMoveAction Action
        {
            get { return NodeMoveAction.Copy; }
        }

        protected override string SourceDsDescription { get { return "The name of the data source from which the node should be copied"; } }

        protected override string SourcePathDescription { get { return "The xpath of the node to copy"; } }

        protected override string DestDsDescription { get { return "The name of the data source to which the node should be copied"; } }

        protected override string DestPathDescription { get { return "The XPath of the location where the node should be copied"; } }
    }
}
