using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ValdeLio")]
[assembly: AssemblyDescription("ValdeLio - keyboard, mouse and clipboard sharing")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("NorlaFen")]
[assembly: AssemblyProduct("ValdeLio")]
[assembly: AssemblyCopyright("Copyright (c) 2025 NorlaFen")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.25.2.0")]
[assembly: AssemblyFileVersion("1.25.2.0")]
[assembly: ComVisible(false)]
[assembly: Guid("b2c1f87e-9f2a-4c4d-9c3e-6b2a1d0e9f11")]
