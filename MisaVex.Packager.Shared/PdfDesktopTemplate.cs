/*
 * Produces a newline-separated argument list for a PDF packaging job. The {content_id}, {title},
 * {input} and {output} placeholders are plain, non-interpolated strings, so they stay literal.
 */
namespace MisaVex.Packager.Shared;

public static class PdfDesktopTemplate
{
    public static string Build(string server, string profile, string application, bool publish, string? storage = null)
    {
        return string.Join(Environment.NewLine, [
            "package",
            "--content-kind pdf",
            $"--server \"{server}\"",
            $"--profile \"{profile}\"",
            $"--application-id \"{application}\"",
            "--content_id \"{content_id}\"",
            "--content_title \"{title}\"",
            "--input_source \"{input}\"",
            "-o \"{output}\"",
            publish ? "--upload true" : "--no-upload",
            "--progress-format ndjson",
            "--listen-for-cancel"]) + (string.IsNullOrWhiteSpace(storage) ? "" : Environment.NewLine + $"--storage-connection-id \"{storage}\"");
    }
}
