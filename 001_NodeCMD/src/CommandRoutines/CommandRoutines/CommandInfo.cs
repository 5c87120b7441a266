using System;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Contains information about a command, e.g. its name.
    /// </summary>
    public class CommandInfo
    {
        
        public CommandInfo(string commandName)
        {
            Name = commandName;
        }

        /// <summary>
        /// Name of the command
        /// </summary>
        public String Name { get; private set; }
    }
}
