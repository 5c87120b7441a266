namespace Norrevik.Tools.RulesLibrary
{
  
}
