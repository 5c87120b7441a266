/*
 * Move command: supplies the Move action to the shared copy/move flow and gives help text for its
 * two XPath parameters and two data-source parameters.
 */
namespace Norrevik.Tools.RulesLibrary
{
	internal class Move : CopyMove
	{
        /// <summary>
        /// Returning Move makes the shared flow delete each source node right after it has been
        /// inserted at the destination.
        /// </summary>
        protected override NodeMoveAction Action
    	{
            get{ return NodeMoveAction.Move;}
    	}
		
		protected override string SourceDsDescription
    	{
			get { return "The name of the data source from which the node should be move."; }
    	}
		
		protected override string SourcePathDescription
    	{
            get { return "The xpath of the node to move"; }
    	}
    	
		protected override string DestDsDescription
    	{
			get { return "The name of the data source to which the node should be moved"; }
    	}
		
		protected override string DestPathDescription
    	{
            get { return  "The XPath of the location where the node should be moved"; }
    	}
	}
}
