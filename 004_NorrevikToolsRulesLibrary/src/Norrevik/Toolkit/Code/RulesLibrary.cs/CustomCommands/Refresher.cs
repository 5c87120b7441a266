namespace Norrevik.Tools.RulesLibrary
{
}
