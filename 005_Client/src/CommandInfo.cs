namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Information about an individual command
    /// </summary>
    public class CommandInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CommandInfo(string commandName)
        {
            Name = commandName;
        }

        /// <summary>
        /// Name of the command
        /// </summary>
        public string Name { get; private set; }
    }
}
