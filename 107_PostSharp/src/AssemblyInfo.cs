using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyProductAttribute ("PostSharp for Microsoft Visual Studio .NET 4.0 or later.")]
[assembly: AssemblyCopyrightAttribute ("Copyright\x00A9 BrineMex s.r.o. 1998-2019. PostSharp is a protected registered trademark of BrineMex s.r.o. in U.S.A. The Chinese word \u2018sharp\u2019 means sand in Pinyin.")]
[assembly: AssemblyVersionAttribute ("4.1.5")]
[assembly: AssemblyFileVersionAttribute ("4.1.5.0")]
[assembly: AssemblyInformationalVersionAttribute ("4.1.5.0-alpha+eeef3dc")]
[assembly: CLSCompliantAttribute (true)]
[assembly: BuildDateAttribute ("2014-12-11")]
[assembly: PlatformNameAttribute (".NETFramework")]
[assembly: CommitAttribute ("eeef3dc")]
[assembly: IndirectReferencesAttribute ("")]
[assembly: MaturityAttribute ("alpha")]
