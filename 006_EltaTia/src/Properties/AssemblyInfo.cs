using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("EltaTia")]
[assembly: AssemblyProduct("EltaTia")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EltaTia.Tests")]
