// Reads a VR3 file and an INI file with the ASLFileHandler library, diffs the VR3 against a
// scenario file, and writes both back into an output folder.
// Usage: ASLFileHandlerExample <vr3 file> <scenario vr3 file> <ini file> <output folder>
using ASLFileHandler;

if (args.Length != 4)
{
    Console.WriteLine("Usage: ASLFileHandlerExample <vr3 file> <scenario vr3 file> <ini file> <output folder>");
    return 1;
}
string vr3File = Path.GetFullPath(args[0]), scenarioFile = Path.GetFullPath(args[1]);
string iniFile = Path.GetFullPath(args[2]), outDir = Path.GetFullPath(args[3]);

// The library takes scenarios from vars/scenarios/ and writes vars/CURRENT.VR3, both under the
// working directory: put the scenario there and work in the output folder.
string scenarioName = Path.GetFileName(scenarioFile);
Directory.CreateDirectory(Path.Combine(outDir, "vars", "scenarios"));
File.Copy(scenarioFile, Path.Combine(outDir, "vars", "scenarios", scenarioName), true);
Directory.SetCurrentDirectory(outDir);

var vr3 = new VR3ConfigHandler();
vr3.MakeFromFile(vr3File);
Print("Read " + vr3File, vr3);

var scenario = new VR3ConfigHandler();
scenario.MakeFromFile(scenarioFile);
VR3ConfigHandler diff = vr3.DiffAgainst(scenarioName);
Console.WriteLine("Diff against " + scenarioName + ":");
foreach (var module in diff.Modules)
    foreach (var variable in module.Value.Variables)
        Console.WriteLine("  {0} {1}: {2} here, {3} in the scenario", module.Key, variable.Key,
            variable.Value.Value, scenario.Modules[module.Key].Variables[variable.Key].Value);

vr3.WriteFull();
Console.WriteLine("Wrote " + Path.Combine(outDir, "vars", "CURRENT.VR3"));

var ini = new INIConfigHandler(outDir);
ini.MakeFromFile(iniFile);
Print("Read " + iniFile, ini);
ini.WriteFull();
Console.WriteLine("Wrote " + Path.Combine(outDir, "lung.ini"));
return 0;

static void Print(string title, ConfigHandler handler)
{
    Console.WriteLine(title + ":");
    foreach (var module in handler.Modules)
        foreach (var variable in module.Value.Variables)
            Console.WriteLine("  {0} {1} = {2} {3}", module.Key, variable.Key, variable.Value.Value, variable.Value.Unit);
}
