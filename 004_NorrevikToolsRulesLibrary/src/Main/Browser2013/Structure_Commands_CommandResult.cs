using System.Linq;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Represents the result of a Rules command</summary>
	public class CommandResult : ICommandResult
	{
		private string m_result;

		private SuccessValue m_success;

		private string m_error;

		/*  Constructor */
		public CommandResult()
		{
			Result = "";
		}

		///  <summary>Results of a supporting query are placed in the Commands.Result property as a string which can be accessed in subsequent supporting queries. You can use this to pass results from one query to the next.
		///  If the query retrieves a record from a View, the result will be the whole record.</summary>
		public string Result
		{
			get
			{
				return m_result;
			}
			set
			{
				m_result = value;
			}
		}

		public Norrevik.Tools.RulesLibrary.SuccessValue Success
		{
			get
			{
				return m_success;
			}
			set
			{
				m_success = value;
			}
		}

		public string Error
		{
			get
			{
				return m_error;
			}
			set
			{
				m_error = value;
			}
		}

		/// <summary>  Represents a failed result.</summary>
		public static readonly Norrevik.Tools.RulesLibrary.CommandResultImmutable Failed = Norrevik.Tools.RulesLibrary.CommandResultImmutable.Failed;

		public static readonly Norrevik.Tools.RulesLibrary.CommandResultImmutable Succeeded = Norrevik.Tools.RulesLibrary.CommandResultImmutable.Succeeded;
	}

	/// <summary>  Represents the result of a Rules command, using an immutable result. This allows sharing of results non-mutable singleton static instances.</summary>
	public class CommandResultImmutable : ICommandResult
	{
		private string m_result;

		private SuccessValue m_success;

		private string m_error;

		/*  Constructor */
		private CommandResultImmutable(string result, SuccessValue success, string error)
		{
			/*  Capture the initial state. */
			Result = result;
			Success = success;
			Error = error;
		}

		///  <summary>Results of a supporting query are placed in the Commands.Result property which can be accessed in subsequent supporting queries as a string. You can use this to pass results from one query to the next.
		///  If the query retrieves a record from a View, the result will be the whole record.</summary>
		public string Result
		{
			get
			{
				return m_result;
			}
			private set
			{
				m_result = value;
			}
		}

		public Norrevik.Tools.RulesLibrary.SuccessValue Success
		{
			get
			{
				return m_success;
			}
			private set
			{
				m_success = value;
			}
		}

		public string Error
		{
			get
			{
				return m_error;
			}
			private set
			{
				m_error = value;
			}
		}

		/// <summary>  Returns a copy of this result with the given error.</summary>
		public Norrevik.Tools.RulesLibrary.CommandResultImmutable WithError(string error)
		{
			return new Norrevik.Tools.RulesLibrary.CommandResultImmutable(Result, Success, error);
		}

		internal Norrevik.Tools.RulesLibrary.CommandResultImmutable WithException(Norrevik.Tools.RulesLibrary.RulesLibraryException e)
		{
			return WithError(Norrevik.Tools.RulesLibrary.Commands.GetExceptionMessageText(e));
		}

		/// <summary>  Returns a copy of this result with the given result text.</summary>
        public Norrevik.Tools.RulesLibrary.CommandResultImmutable WithResult(string result)
		{
			return new Norrevik.Tools.RulesLibrary.CommandResultImmutable(result, Success, Error);
		}

		internal static readonly Norrevik.Tools.RulesLibrary.CommandResultImmutable Succeeded = new Norrevik.Tools.RulesLibrary.CommandResultImmutable("", SuccessValue.True, "");

		internal static readonly Norrevik.Tools.RulesLibrary.CommandResultImmutable Failed = new Norrevik.Tools.RulesLibrary.CommandResultImmutable("", SuccessValue.False, "");
	}
}
