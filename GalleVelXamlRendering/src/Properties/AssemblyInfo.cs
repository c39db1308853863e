using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("GalleVel XAML Rendering Extension")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("GalleVel.Tests")]
