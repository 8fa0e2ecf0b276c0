using System;
using System.IO;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project examples/AssetImport -- <folder>");
    return 1;
}
return 0;
