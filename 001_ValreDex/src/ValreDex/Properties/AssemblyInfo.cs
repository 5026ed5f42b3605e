using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ValreDex")]
[assembly: AssemblyDescription("Parking counter desktop")]
[assembly: AssemblyCompany("ValreDex")]
[assembly: AssemblyProduct("ValreDex")]
[assembly: AssemblyCopyright("ValreDex")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.2.80.0")]
[assembly: AssemblyFileVersion("1.2.80.0")]
[assembly: InternalsVisibleTo("ValreDex.Tests")]
