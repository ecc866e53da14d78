// Prints a title's content identifier, a packaging message in each language, a parsed progress
// line and the PDF desktop template.
using MisaVex.Packager.Shared;

var title = args.Length > 0 ? string.Join(' ', args) : "My Movie (2024)";
Console.WriteLine($"content identifier for \"{title}\": {ContentIdentifier.FromName(title)}");
const string message = "Output 1 of 2 · Packaging failed.";
foreach (var locale in new[] { "en", "zh-Hans", "es" })
    Console.WriteLine($"{locale,-8} {PackagerLanguage.Text(message, locale)}");
var progress = PackagerProgressEventParser.Parse("""{"type":"progress","phase":"encrypt","message":"Encrypting","percent":40}""");
Console.WriteLine($"progress: {progress.Phase} {progress.Percent}% {progress.Message} (structured: {progress.IsStructured})");
Console.WriteLine("PDF desktop template:");
Console.WriteLine(PdfDesktopTemplate.Build("https://api.updates.example", "default", "reader", publish: false));
