/*
 * Declares IState, which writes a string value to the node that an XPath selects.
 */
using System.Xml.XPath;


namespace Norrevik {
    public interface IState {
        void SetNodeValue(string xpath, string value);
    }
}
