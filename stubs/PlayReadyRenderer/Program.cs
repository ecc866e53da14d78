// STAND-IN for the PlayReady renderer program, which a real installation gets as a signed MSIX.
// It speaks the player engine's line protocol on standard input and output: on "open" it fetches
// the manifest and asks for a licence with a challenge built from the manifest's PlayReady header;
// a licence answer is reported as a video of the manifest's size that plays and ends. It draws
// nothing and decrypts nothing.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
var sync = new object();
void Send(JsonObject message) { lock (sync) output.WriteLine(message.ToJsonString()); }
void Log(string text) => Console.Error.WriteLine("renderer: " + text);
using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
using var lifetime = new CancellationTokenSource();
XDocument? manifest = null;
int? maximumHeight = null;

while (await input.ReadLineAsync() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    var message = JsonNode.Parse(line)!.AsObject();
    switch ((string?)message["type"])
    {
        case "open":
            maximumHeight = (int?)message["maximumHeight"];
            try
            {
                manifest = XDocument.Parse(await http.GetStringAsync((string)message["manifestUrl"]!));
                var header = manifest.Descendants().FirstOrDefault(element => element.Name.LocalName == "pro")?.Value
                    ?? throw new InvalidDataException("The manifest has no PlayReady header.");
                Send(new JsonObject
                {
                    ["type"] = "license",
                    ["challenge"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Challenge(Encoding.Unicode.GetString(Convert.FromBase64String(header))))),
                    ["soapAction"] = "http://schemas.microsoft.com/DRM/2007/03/protocols/AcquireLicense",
                });
            }
            catch (Exception error) when (error is HttpRequestException or InvalidDataException or FormatException or System.Xml.XmlException or TaskCanceledException)
            {
                Log("open failed: " + error.Message);
                Send(new JsonObject { ["type"] = "error", ["code"] = error.HResult });
            }
            break;
        case "license":
            // The stand-in cannot decrypt: it reports the manifest's video and plays out its duration.
            var set = manifest?.Descendants().FirstOrDefault(element => element.Name.LocalName == "AdaptationSet");
            var height = Math.Min((int?)set?.Attribute("height") ?? 1080, maximumHeight ?? int.MaxValue);
            Send(new JsonObject { ["type"] = "video", ["width"] = height * 16 / 9, ["height"] = height });
            Send(new JsonObject { ["type"] = "state", ["playing"] = true });
            var duration = System.Xml.XmlConvert.ToTimeSpan((string?)manifest?.Root?.Attribute("mediaPresentationDuration") ?? "PT10S");
            _ = Task.Delay(duration, lifetime.Token).ContinueWith(task => { if (!task.IsCanceled) Send(new JsonObject { ["type"] = "ended" }); });
            break;
        case "watermark":
            Log($"watermark attempt {message["attemptVersion"]}: {message["project"]?.ToJsonString()}");
            break;
        case "watermark-clear":
            Log("watermark cleared");
            break;
        case "stop":
            lifetime.Cancel();
            return 0;
    }
}
return 0;

// A licence acquisition SOAP request carrying the content header and a fresh nonce, in place of the
// challenge a PlayReady client would sign.
static string Challenge(string header) => $"""
    <?xml version="1.0" encoding="utf-8"?>
    <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><AcquireLicense xmlns="http://schemas.microsoft.com/DRM/2007/03/protocols"><challenge><Challenge xmlns="http://schemas.microsoft.com/DRM/2007/03/protocols/messages"><LA xmlns="http://schemas.microsoft.com/DRM/2007/03/protocols" Id="SignedData"><Version>1</Version><ContentHeader>{header}</ContentHeader><LicenseNonce>{Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))}</LicenseNonce><ClientTime>{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}</ClientTime></LA></Challenge></challenge></AcquireLicense></soap:Body></soap:Envelope>
    """;
