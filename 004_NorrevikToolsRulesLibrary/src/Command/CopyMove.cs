/*
 * Base for the Copy and Move commands. It selects every node matching the source XPath and one
 * destination node, then inserts each source node relative to the destination at the requested
 * location. When the subclass's action is Move, each original is deleted after its insert. The
 * first insert uses the chosen location, lastChild by default, and each later one goes straight
 * after the node inserted before it, so the nodes keep their selection order. All inserts run
 * inside DisableAutoUpdate, and failures are wrapped with fixed messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using XPathException=Microsoft.Office.InfoPath.XPathException;

namespace Norrevik.Tools.RulesLibrary
{
	internal abstract class CopyMove : CommandStarter
	{
		#region enum
        protected enum NodeMoveAction
        {
            Move,
            Copy
        }
		#endregion
		#region const
        private const string PARAM_LOCATION = "location";
        private const string LOCATION_FIRST_CHILD = "firstChild";
        private const string LOCATION_LAST_CHILD = "lastChild";
        private const string LOCATION_BEFORE = "before";
        private const string LOCATION_AFTER = "after";

        private const string ERROR_INSERT_FAIL		    = "An error occurred trying to add the node to the specified location.";
        private const string ERROR_REMOVE_ORIGINAL_FAIL = "An error occurred trying to delete the node being moved.";
		#endregion
		#region field
        /// <summary>
        /// The allowed location names are built into the parameter help and the error text, so both
        /// stay in step with the constants.
        /// </summary>
        private static string LocationDescription = string.Format("The location relative to the destination node where the node should be inserted ({0}, {1}, {2}, or {3})",
                                                                  LOCATION_FIRST_CHILD, LOCATION_LAST_CHILD, LOCATION_BEFORE, LOCATION_AFTER);
        private static readonly string ERROR_INVALID_LOCATION = string.Format("Invalid location value. Allowed values are {0}, {1}, {2}, and {3}.", LOCATION_FIRST_CHILD, LOCATION_LAST_CHILD, LOCATION_BEFORE, LOCATION_AFTER);
		#endregion
		#region method
        protected abstract NodeMoveAction Action { get; }
        protected abstract string SourceDsDescription { get; }
        protected abstract string SourcePathDescription { get; }
        protected abstract string DestDsDescription { get; }
        protected abstract string DestPathDescription { get; }

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
            get
			{
                return new QRulesParameterSet{{PARAM_SOURCEPATH, SourcePathDescription},
											  {PARAM_DESTPATH, DestPathDescription}};
			}
		}

        protected override IEnumerable<QRulesParameter> OptionalParameters
		{
            get
			{
                return new QRulesParameterSet{    {PARAM_SOURCEDS, SourceDsDescription},
											      {PARAM_DESTDS, DestDsDescription},
                                                  {PARAM_LOCATION, LocationDescription}};
			}
		}

        protected override ICommandResult Execute()
		{
			var sourceDs = GetParamValue(PARAM_SOURCEDS);
			var source = GetParamValue(PARAM_SOURCEPATH);
            var destDs = GetParamValue(PARAM_DESTDS);
            var dest = GetParamValue(PARAM_DESTPATH);
           var location = GetParamValue(PARAM_LOCATION);
            // A missing or empty /location means appending as the last child of the destination.
            if (string.IsNullOrEmpty(location))
            {
                location = LOCATION_LAST_CHILD;
            }

            var sourceNodeSet = GetValidNodeSet(GetDataSource(sourceDs), source, ERROR_FAILED_TO_SELECT_SOURCE);
            // The matches are copied into a list before the document is changed, so every insert
            // and delete happens after selection has finished.
            var sourceNodes = sourceNodeSet.OfType<XPathNavigator>().ToList<XPathNavigator>();

            // Only a single destination node is used, even when the XPath could match several.
            var destNode = GetValidNode(GetDataSource(destDs), dest, ERROR_FAILED_TO_SELECT_DESTINATION);

            DisableAutoUpdate(() =>
                                  {
                                      foreach (var sourceNode in sourceNodes)
                                      {
                                          // The reference is replaced with the node just inserted.
                                          // For example, with sources A and B and location
                                          // firstChild, A becomes the first child, then B is
                                          // inserted after A, giving A, B.
                                          destNode = TryFunction(() => GetInsertAction(location).Invoke(destNode, sourceNode), ERROR_INSERT_FAIL);
                                          // all items after the first need to be inserted after
                                          location = LOCATION_AFTER;
                                          if (Action == NodeMoveAction.Move)
                                          {
                                              // Each source node is deleted only after its own
                                              // insert has been made.
                                              TryAction(sourceNode.DeleteSelf,
                                                        ERROR_REMOVE_ORIGINAL_FAIL);
                                          }
                                      }
                                  });
            return new CommandResult { Result = string.Empty, Success = SuccessValue.True };
		}

        /// <summary>
        /// Maps a location to an XPath that finds the just-inserted node, evaluated from the
        /// unmoved reference node. For example, "before" inserts right before the reference, so its
        /// first preceding sibling is the new node.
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
            }
            throw new RulesLibraryException(ERROR_INVALID_LOCATION);
        }

	    /// <summary>
	    /// Inserts toInsert relative to referenceNode and returns a navigator on the inserted node.
	    /// </summary>
	    private delegate XPathNavigator InsertAction(XPathNavigator referenceNode, XPathNavigator toInsert);
        
        private static Action<XPathNavigator> GetInsertAction(XPathNavigator destination, string location)
		{
            // Inserting through a clone leaves the caller's navigator on the reference node, so
            // the inserted node can then be found relative to it; firstChild would otherwise move
            // that navigator.
            var navClone = destination.Clone();
			switch (location)
			{
				case LOCATION_FIRST_CHILD:
					// When the destination has children, inserting before the first one makes the
					// node the new first child; an empty destination falls back to AppendChild.
					if(navClone.MoveToFirstChild())
					{
						return navClone.InsertBefore;
					}
					return navClone.AppendChild;
				case LOCATION_LAST_CHILD:
                    return navClone.AppendChild;
                case LOCATION_BEFORE:
                    return navClone.InsertBefore;
                case LOCATION_AFTER:
                    return navClone.InsertAfter;
            }
			// Matching is case-sensitive, so a value such as "LastChild" throws here before the
			// first insert.
			throw new RulesLibraryException(ERROR_INVALID_LOCATION);
		}

 	    private static InsertAction GetInsertAction(string location)
        {
			return (referenceNode, toInsert) =>
						{
							// get the insert action based on the clone of the *ORIGINAL* reference node
							GetInsertAction(referenceNode, location)(toInsert);
							// The lookup runs from the original reference node, which the clone
							// leaves in place.
							return referenceNode.SelectSingleNode(GetInsertedNodeSelectionPath(location));
						};
        }

		#endregion
	}
}
