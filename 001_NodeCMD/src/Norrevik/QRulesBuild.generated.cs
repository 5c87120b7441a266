/// <summary>
/// Holds the build's version text as a compile-time constant.
/// </summary>
internal class QRulesBuildConstants {
    internal const string Version = "8.1";
}
