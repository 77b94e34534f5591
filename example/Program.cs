// Does the host's part: loads the datasource with the settings file named on the command line,
// runs an import and prints the fields, the rows, the total and whether it failed.
using System;
using System.IO;
using System.Linq;

using RUCS2017DatasourceLightspeed;

var datasource = new TDatasourceLightspeed();
datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine($"{aLevel}: {aMessage}");

var rows = datasource.Import(File.ReadAllText(args[0]), 100, out var total);

Console.WriteLine(string.Join("\t", datasource.Fields.Select(aField => aField.FieldLabel)));
foreach (var row in rows)
{
    Console.WriteLine(string.Join("\t", row));
}
Console.WriteLine($"Total: {total}, failed: {datasource.Failed}");
