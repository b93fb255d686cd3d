using OpenRom.Core;

// Detects a disc image and converts it: OpenRom.Example FILE TARGET [OUTPUT_DIR]
if (args.Length is < 2 or > 3)
{
    Console.Error.WriteLine("usage: OpenRom.Example FILE TARGET [OUTPUT_DIR]   (TARGET e.g. CHD, ISO, BIN/CUE, CSO)");
    return 1;
}

var file = Path.GetFullPath(args[0]);
var info = Detector.DetectFile(file);
if (info.HasError)
{
    Console.Error.WriteLine(info.Error);
    return 1;
}
Console.WriteLine($"{Path.GetFileName(file)}: {info.Format}, {info.Platform}, {info.SizeStr}; targets: {string.Join(", ", info.ValidTargets)}");

Logger.EchoToConsole = false;
var job = new ConversionJob
{
    FilePath = file,
    OutputDir = args.Length > 2 ? Path.GetFullPath(args[2]) : Path.GetDirectoryName(file)!,
    TargetFormat = args[1],
};
Directory.CreateDirectory(job.OutputDir);
var ok = new Converter(onLog: Console.WriteLine).Convert(job);
Console.WriteLine(ok ? "Done." : $"Failed: {job.Error}");
return ok ? 0 : 1;
