// Stand-in for FemtetMacro.dll, the macro library that an installed Femtet leaves in its folder.
// FemtetOperation only reads its file version.
[assembly: System.Reflection.AssemblyFileVersion("2014.0.0.0")]
