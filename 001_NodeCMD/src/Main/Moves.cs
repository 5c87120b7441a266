/*
 * Defines two commands, Move and Copy, built on CopyMove. They differ only in the NodeMoveAction
 * they report and in the help texts they give for the source and destination data source and XPath
 * parameters. Everything else is inherited from CopyMove.
 */
using System;
namespace Norrevik.Tools.RulesLibrary
{
	class Move : CopyMove
	{
		/// <summary>
		/// This value selects the operation; Move reports NodeMoveAction.Move.
		/// </summary>
		protected override NodeMoveAction Action
		{
			get
			{
				return NodeMoveAction.Move;
			}

		}

		protected override String SourceDsDescription
		{
			get
			{
				return "The name of the data source from which the node should be move.";
			}

		}

		protected override String SourcePathDescription
		{
			get
			{
				return "The xpath of the node to move";
			}

		}

		protected override String DestDsDescription
		{
			get
			{
				return "The name of the data source to which the node should be moved";
			}

		}

		protected override String DestPathDescription
		{
			get
			{
				return "The XPath of the location where the node should be moved";
			}

		}

	}

}
namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// Same shape as Move, reporting NodeMoveAction.Copy along with the matching copy wording.
	/// </summary>
	class Copy : CopyMove
	{
		protected override NodeMoveAction Action
		{
			get
			{
				return NodeMoveAction.Copy;
			}

		}

		protected override String SourceDsDescription
		{
			get
			{
				return "The name of the data source from which the node should be copied";
			}

		}

		protected override String SourcePathDescription
		{
			get
			{
				return "The xpath of the node to copy";
			}

		}

		protected override String DestDsDescription
		{
			get
			{
				return "The name of the data source to which the node should be copied";
			}

		}

		protected override String DestPathDescription
		{
			get
			{
				return "The XPath of the location where the node should be copied";
			}

		}

	}

}
