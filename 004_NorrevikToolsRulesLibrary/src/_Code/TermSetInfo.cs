namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// The ids of a managed metadata field's term set: shared service (term store), term set and anchor term.
	/// </summary>
	internal class TermSetInfo
	{
		internal TermSetInfo(string sspId, string termSetId, string anchorId)
		{
			SspId = sspId;
			TermSetId = termSetId;
			AnchorId = anchorId;
		}

		internal string SspId { get; private set; }
		internal string TermSetId { get; private set; }
		internal string AnchorId { get; private set; }

		public override bool Equals(object obj)
		{
			TermSetInfo other = obj as TermSetInfo;
			return other != null && other.SspId == SspId && other.TermSetId == TermSetId && other.AnchorId == AnchorId;
		}

		public override int GetHashCode()
		{
			return (SspId + "|" + TermSetId + "|" + AnchorId).GetHashCode();
		}
	}

	/// <summary>
	/// A term set to cache in the GetTermSets query: its term store and term set ids.
	/// </summary>
	internal class TermInfo
	{
		internal TermInfo(TermSetInfo info)
		{
			SspId = info.SspId;
			TermSetId = info.TermSetId;
		}

		internal string SspId { get; private set; }
		internal string TermSetId { get; private set; }

		public override string ToString()
		{
			return SspId + "|" + TermSetId;
		}
	}
}
