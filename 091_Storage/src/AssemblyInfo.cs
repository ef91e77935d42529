using System.Reflection;


// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Brabefen.Licensing")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyProduct("Brabefen.Licensing")]
[assembly: AssemblyCopyright("Copyright © 2014")]
[assembly: AssemblyVersion("6.2.2.0")]
[assembly: AssemblyFileVersion("6.2.2.0")]
