using System.Reflection;

[assembly: AssemblyVersion("1.3.0.0")]
[assembly: AssemblyFileVersion("1.3.482.61708")]
[assembly: AssemblyInformationalVersion("1.3.482-alpha+0cf11ec606")]

/// <summary>
/// Defines constants for version numbers.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.1.13.2667")]
internal static class ThisAssembly
{
    /// <summary>
    /// The AssemblyVersion.
    /// </summary>
    internal const string AssemblyVersion = "1.3.0.0";
    /// <summary>
    /// The AssemblyFileVersion.
    /// </summary>
    internal const string AssemblyFileVersion = "1.3.482.61708";
    /// <summary>
    /// The AssemblyInformationalVersion.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.3.482-alpha+0cf11ec606";

    /// <summary>
    /// The AssemblyName.
    /// </summary>
    internal const string AssemblyName = "ValvaTec.SteamInsight";

    /// <summary>
    /// The AssemblyTitle.
    /// </summary>
    internal const string AssemblyTitle = "ValvaTec.SteamInsight";

    /// <summary>
    /// The AssemblyConfiguration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The git commit ID.
    /// </summary>
    internal const string GitCommitId = "0cf11ec606a0ed77beb8dfec79101e6aa7291316";

    /// <summary>
    /// The UTC date the Git commit was created.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(637147853270000000, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The root namespace of this project.
    /// </summary>
    internal const string RootNamespace = @"ValvaTec.SteamInsight";
}
