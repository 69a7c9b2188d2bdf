using System;
using System.CodeDom.Compiler;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.1.13.2667")]
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "1.3.0.0";
    internal const string AssemblyFileVersion = "1.3.482.61708";
    internal const string AssemblyInformationalVersion = "1.3.482-alpha+0cf11ec606";
    internal const string AssemblyName = "ValvaTec.SessionTracking";
    internal const string AssemblyTitle = "ValvaTec.SessionTracking";
    internal const string AssemblyConfiguration = "Release";
    internal static readonly DateTime GitCommitDate = new DateTime(637147853270000000, DateTimeKind.Utc);
    internal const string GitCommitId = "0cf11ec606a0ed77beb8dfec79101e6aa7291316";
    internal const string RootNamespace = "ValvaTec.SessionTracking";
}
