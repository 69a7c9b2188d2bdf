using System.Reflection;

[assembly: AssemblyCompany("Northwind")]
[assembly: AssemblyProduct("SOLBETEC Service")]
[assembly: AssemblyTitle("SOLBETEC.Service")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyInformationalVersion("1.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Service.Tests")]
