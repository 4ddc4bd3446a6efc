// Usage: dotnet run --project example -- TARGET PACKAGE...
// Exports one bundle of the package files as an ISO image when TARGET ends in .iso, else as a folder.
using System;
using HostStandIn;
using SuuCreation;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: TARGET PACKAGE...");
    return 1;
}
Repository repository = new Repository();
repository.Bundles.Add(new Bundle("Example", args[1..]));
string strError = "";
bool isMade = args[0].EndsWith(".iso", StringComparison.OrdinalIgnoreCase)
    ? SuuCreator.CreateSUUISO(args[0], repository, new Controller(), ref strError)
    : SuuCreator.CreateSUUDirectory(args[0], repository, new Controller(), ref strError);
Console.WriteLine(isMade ? "Made " + args[0] : "Failed: " + strError);
return isMade ? 0 : 1;
