// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
using System.Reflection;
using A;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

#if osx
[assembly: AssemblyInfo("Mac OSX")]
#elif unix
[assembly: AssemblyInfo("Linux")]
#else
[assembly: AssemblyInfo("Windows")]
#endif
#if DEBUG
[assembly: AssemblyInfo("DEBUG")]
#else
[assembly: AssemblyInfo("RELEASE")]
#endif
[assembly: AssemblyTitle("Ralvorix DeviceTester")]
[assembly: AssemblyDescription("Ralvorix Device testing tool")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Northwind Devices")]
[assembly: AssemblyProduct("Ralvorix DeviceTester")]
[assembly: AssemblyCopyright("Copyright © Northwind Devices 2011")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]
[assembly: InternalsVisibleTo("DeviceTester.Tests")]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("1c034fc8-f8a5-4e5e-be71-9c8b10ab78c8")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
// You can specify all the values or you can default the Revision and Build Numbers 
// by using the '*' as shown below:
// [assembly: AssemblyVersion("1.0.*")]
[assembly: AssemblyVersion("6.0.100.0")]
[assembly: AssemblyFileVersion("6.0.100.0")]
