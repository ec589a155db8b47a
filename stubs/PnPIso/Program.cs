// Stand-in for AutoCAD Plant 3D's PnPIso.exe (the Isogen isometric run). Called as
//   PnPIso.exe /config:"<IsoConfig.xml>" "<file.pcf>" "<output folder>" /regroot:<profile>
// it reads the config (XML) and the PCF it is given and writes one output drawing file per
// isometric (per PIPELINE-REFERENCE in the PCF) into the output folder; exit code 0. A missing or
// unreadable input gives a message on stderr and a non-zero exit code. It draws nothing: each
// output file is plain text naming the pipeline and its components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        string config = null;
        var positional = new List<string>();
        foreach (var arg in args)
        {
            if (arg.StartsWith("/config:", StringComparison.OrdinalIgnoreCase)) config = arg.Substring(8).Trim('"');
            else if (!arg.StartsWith("/regroot:", StringComparison.OrdinalIgnoreCase)) positional.Add(arg.Trim('"'));
        }

        if (config == null || positional.Count < 2)
        {
            Console.Error.WriteLine("Usage: PnPIso.exe /config:<IsoConfig.xml> <file.pcf> <output folder> [/regroot:<profile>]");
            return 2;
        }

        var pcf = positional[0];
        var output = positional[1];
        if (!File.Exists(config)) { Console.Error.WriteLine("Config file not found: " + config); return 3; }
        if (!File.Exists(pcf)) { Console.Error.WriteLine("PCF file not found: " + pcf); return 4; }

        try { XDocument.Load(config); }
        catch (Exception ex) { Console.Error.WriteLine("Config file could not be read: " + ex.Message); return 5; }

        var lines = File.ReadAllLines(pcf);
        var isometrics = new List<(string name, List<string> components)>();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            if (line.StartsWith("PIPELINE-REFERENCE", StringComparison.Ordinal))
                isometrics.Add((line.Substring("PIPELINE-REFERENCE".Length).Trim(), new List<string>()));
            else if (isometrics.Count > 0 && line.Length > 0 && !char.IsWhiteSpace(raw[0]))
                isometrics[isometrics.Count - 1].components.Add(line);
        }

        if (isometrics.Count == 0) { Console.Error.WriteLine("No PIPELINE-REFERENCE in " + pcf); return 6; }

        Directory.CreateDirectory(output);
        var baseName = Path.GetFileNameWithoutExtension(pcf);
        for (var i = 0; i < isometrics.Count; i++)
        {
            var (name, components) = isometrics[i];
            var file = Path.Combine(output, baseName + "_" + (i + 1).ToString("000") + ".dwg");
            File.WriteAllLines(file, new[] { "ISOMETRIC " + name, "CONFIG " + config }.Concat(components));
            Console.WriteLine("Isometric written: " + file);
        }

        return 0;
    }
}
