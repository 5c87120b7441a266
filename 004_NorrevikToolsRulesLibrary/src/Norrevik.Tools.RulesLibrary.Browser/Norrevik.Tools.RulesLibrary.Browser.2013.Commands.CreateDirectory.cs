/*
 * Execute always throws the exception built by MakeClientOnlyError, so this command never produces
 * a result here.
 */
namespace Norrevik.Tools.RulesLibrary 
{ 
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;

	using System.Resources;


	
        internal class CreateDirectory : CommandStarter
        {
            protected override ICommandResult Execute()
            {
                throw MakeClientOnlyError();
            }
        } 
}
