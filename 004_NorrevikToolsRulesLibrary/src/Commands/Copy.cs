/*
 * Copy command: supplies the Copy action, so the shared copy/move flow leaves each source node in
 * place, and gives help text for its two XPath parameters and two data-source parameters.
 */
namespace Norrevik.Tools.RulesLibrary
{
	internal class Copy : CopyMove
	{
        /// <summary>
        /// Copy skips the delete step, so after the command the source XPath still matches the
        /// original nodes as well as the new copies.
        /// </summary>
        protected override NodeMoveAction Action
    	{
            get{ return NodeMoveAction.Copy;}
    	}
		
		protected override string SourceDsDescription
    	{
			get { return "The name of the data source from which the node should be copied"; }
    	}
		
		protected override string SourcePathDescription
    	{
            get { return "The xpath of the node to copy"; }
    	}
    	
		protected override string DestDsDescription
    	{
			get { return "The name of the data source to which the node should be copied"; }
    	}
		
		protected override string DestPathDescription
    	{
            get { return  "The XPath of the location where the node should be copied"; }
    	}
	}
}
