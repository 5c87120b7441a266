/*
 * Keeps QRulesParameter entries in a list in the order they are added, which is how the commands
 * build their parameter descriptions. Enumeration returns them in that insertion order.
 */
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	public class QRulesParameterSet : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<QRulesParameter>
	{
		private List<Norrevik.Tools.RulesLibrary.QRulesParameter> m_items = new List<Norrevik.Tools.RulesLibrary.QRulesParameter>();

		public void Add(Norrevik.Tools.RulesLibrary.QRulesParameter parameter)
		{
			m_items.Add(parameter);
		}

		public void Add(string name, string description)
		{
			// Wraps the name and description in a new QRulesParameter and appends it.
			Add(new Norrevik.Tools.RulesLibrary.QRulesParameter(name, description));
		}

		public System.Collections.Generic.IEnumerator<Norrevik.Tools.RulesLibrary.QRulesParameter> GetEnumerator()
		{
			// The cast boxes the list's struct enumerator as the generic interface.
			return (IEnumerator<Norrevik.Tools.RulesLibrary.QRulesParameter>)m_items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			// The non-generic enumerator hands back the generic one, so both kinds of enumeration
			// give the same sequence.
			return GetEnumerator();
		}
	}
}
