// Does the preloader's part: reads each DLL that DorleTecPatcher.TargetDLLs names from the folder
// in args[0], patches it, and writes it under the same name into the folder in args[1].
using System;
using System.IO;
using Mono.Cecil;

Directory.CreateDirectory(args[1]);
foreach (var name in DorleTecPatcher.TargetDLLs)
{
    using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(args[0], name));
    DorleTecPatcher.Patch(assembly);
    var path = Path.Combine(args[1], name);
    assembly.Write(path);
    Console.WriteLine(path);
}
