/*
 * Carries the options that SubmitToSharePointList gathers through one submit run to the list
 * submitter.
 */
namespace Norrevik.Tools.RulesLibrary
{
	internal class SubmitToListSettings
	{
		internal string UserName { get; set; }
		internal string SubmitDsName { get; set; }
		internal string IDXPath { get; set; }
		internal MappingSource Mappings { get; set; }
		internal AttachToListSettings AttachSettings { get; set; }
		internal string Folder { get; set; }
	}
}
