/*
 * Holds a command name, set by the constructor and read-only outside the class.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    public class CommandInfo
    {
        public CommandInfo(string commandName)
        {
            Name = commandName;
        }

        public string Name { get; private set; }
    }
}
