using System.Diagnostics;
using System.Text.Json;
using MisaVex.Packager.Shared;

namespace MisaVex.Tests;

/// <summary>
/// These tests set process-wide environment variables and the static language state, so they run
/// one after another.
/// </summary>
public class PackagerStateTests
{
    static string Temp() => Directory.CreateTempSubdirectory("misavex-state-").FullName;

    [Fact]
    public void LocalStateFollowsOverrideMigratesImportsAndResets()
    {
        var root = Temp();
        Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_USER_DATA_ROOT", root);
        try
        {
            Assert.Equal(Path.Combine(root, "preferences"), PackagerLocalState.ConfigurationDirectory);
            Assert.Equal(Path.Combine(root, "Cache", "Updates"), PackagerLocalState.UpdateDirectory);
            Assert.Equal("PDF", PackagerLocalState.ResolveFamily("MisaVex.ContentPackager"));
            Assert.Equal("Media", PackagerLocalState.ResolveFamily(null));

            var legacy = Temp();
            Directory.CreateDirectory(Path.Combine(legacy, "Logs", "History"));
            Directory.CreateDirectory(Path.Combine(legacy, "preferences"));
            File.WriteAllText(Path.Combine(legacy, "Logs", "old.log"), "old");
            File.WriteAllText(Path.Combine(legacy, "preferences", "ui-language.json"), "legacy");
            Directory.CreateDirectory(PackagerLocalState.ConfigurationDirectory);
            File.WriteAllText(Path.Combine(PackagerLocalState.ConfigurationDirectory, "ui-language.json"), "new");
            var job = new PackagerJob(Guid.NewGuid().ToString("N"), "1.2.0", "package", "in", "out", "Succeeded", "done",
                DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, Path.Combine(legacy, "Logs", "old.log"));
            File.WriteAllText(Path.Combine(legacy, "Logs", "History", job.Id + ".json"), JsonSerializer.Serialize(job));
            // An older-format row without a log path is left as it is.
            File.WriteAllText(Path.Combine(legacy, "Logs", "History", Guid.NewGuid().ToString("N") + ".json"), """{"Id":"old","Status":"Succeeded"}""");
            PackagerLocalState.Import(legacy);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Logs", "old.log")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(PackagerLocalState.ConfigurationDirectory, "ui-language.json")));
            var migrated = new PackagerJobHistory(Path.Combine(root, "Logs", "History")).Read().Single(row => row.Id == job.Id);
            Assert.Equal(Path.Combine(root, "Logs", "old.log"), migrated.LogPath);
            Assert.True(File.Exists(Path.Combine(legacy, "Logs", "old.log")));

            PackagerLocalState.ResetConfiguration();
            Assert.False(Directory.Exists(PackagerLocalState.ConfigurationDirectory));
            Assert.False(Directory.Exists(Path.Combine(root, "Logs", "History")));
            Assert.True(File.Exists(Path.Combine(root, ".legacy-import-disabled")));
            Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_USER_DATA_ROOT", "relative/path");
            Assert.Throws<IOException>(() => PackagerLocalState.DataDirectory);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MISAVEX_PACKAGER_USER_DATA_ROOT", null);
        }
    }

    [Fact]
    public void JobHistoryMarksDeadRunningJobsInterrupted()
    {
        var history = new PackagerJobHistory(Temp());
        var started = DateTimeOffset.UtcNow;
        var running = new PackagerJob(Guid.NewGuid().ToString("N"), "1.2.0", "package", "in", "out", "Running", "encode", started, null, Environment.ProcessId, "log");
        using var exited = Process.Start(new ProcessStartInfo("true"))!;
        exited.WaitForExit();
        var gone = running with { Id = Guid.NewGuid().ToString("N"), ProcessId = exited.Id, StartedAt = started.AddMinutes(-1) };
        history.Save(running);
        history.Save(gone);
        var jobs = history.Read();
        Assert.Equal(["Running", "Interrupted"], jobs.Select(job => job.Status));
        Assert.Throws<ArgumentException>(() => history.Save(running with { Id = "../x" }));
    }

    [Fact]
    public void LanguageSelectsPersistsAndTranslates()
    {
        var path = Path.Combine(Temp(), "ui-language.json");
        PackagerLanguage.Initialize(path);
        Assert.Equal("system", PackagerLanguage.Preference);
        PackagerLanguage.Select("es");
        PackagerLanguage.Initialize(path);
        Assert.Equal(("es", "es"), (PackagerLanguage.Preference, PackagerLanguage.Locale));
        File.WriteAllText(path, "{broken");
        PackagerLanguage.Initialize(path);
        Assert.Equal("system", PackagerLanguage.Preference);
        Assert.Throws<ArgumentException>(() => PackagerLanguage.Select("fr"));

        Assert.Equal("打包失败。", PackagerLanguage.Text("Packaging failed.", "zh-Hans"));
        Assert.Equal("Salida 2 de 3 · Falló el empaquetado.", PackagerLanguage.Text("Output 2 of 3 · Packaging failed.", "es"));
        Assert.Equal("Falló el empaquetado de a.mp4. Falló el empaquetado. Abra el registro de diagnóstico para ver los detalles.",
            PackagerLanguage.Text("Packaging failed for a.mp4. Packaging failed. Open the diagnostic log for details.", "es"));
        Assert.Equal("工作流程：编码源文件；输出：2", PackagerLanguage.Text("Workflow: encode-source; outputs: 2", "zh-Hans"));
        Assert.Equal("错误  打包失败。" + Environment.NewLine + "movie.MP4: 打包失败。", PackagerLanguage.Text("ERROR  Packaging failed.\r\nmovie.MP4: Packaging failed.", "zh-Hans"));
        Assert.Equal("Packaging failed.", PackagerLanguage.Text("Packaging failed.", "en"));
        Assert.Equal("unknown text", PackagerLanguage.Text("unknown text", "es"));
    }
}
