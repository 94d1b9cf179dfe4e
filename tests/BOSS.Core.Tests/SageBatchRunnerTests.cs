using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class SageBatchRunnerTests
{
    /// <summary>A folder holding the base's link file and a small program named like the Sage client.</summary>
    private static SageBatch Batch(string script)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "BIJOU.mae"), "[CBASE]");
        var exe = Path.Combine(dir, SageAppInfo.For(SageApp.Comptabilite).ExeName);
        // The executable is a shell script. It records its arguments or exits with a chosen code.
        File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
        // Process start on Unix needs the execute bit.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Database is lower case while the file is BIJOU.mae, so the link file must be found
        // without regard to case.
        return new SageBatch { Name = "Lettrage", DefinitionKey = "cpta.lettrage", Database = "bijou", SageFilesRoot = dir, ExePath = exe };
    }

    [Fact]
    public async Task RunAsync_starts_the_program_with_the_base_link_file_and_reports_its_exit_code()
    {
        var batch = Batch("echo \"$@\" > \"$(dirname \"$0\")/args.txt\"; exit 0");
        var result = await new SageBatchRunner().RunAsync(batch);

        Assert.True(result.Succeeded, result.Error);
        var args = File.ReadAllText(Path.Combine(batch.SageFilesRoot, "args.txt"));
        // StartsWith, because echo adds a newline. The link file comes first, then the command and
        // the -s -q switches.
        Assert.StartsWith(Path.Combine(batch.SageFilesRoot, "BIJOU.mae") + " -cmd=Lettrage.Execute() -s -q", args);

        var failed = await new SageBatchRunner().RunAsync(Batch("exit 3"));
        // A non-zero exit still counts as started but not succeeded.
        Assert.Equal((true, 3, false), (failed.Started, failed.ExitCode, failed.Succeeded));
    }

    [Fact]
    public async Task RunAsync_refuses_unknown_treatment_and_invalid_task_without_starting()
    {
        // An unknown definition key is refused before any file is looked at.
        var unknown = await new SageBatchRunner().RunAsync(new SageBatch { DefinitionKey = "x.y" });
        Assert.False(unknown.Started);
        Assert.Contains("type de traitement inconnu", unknown.Error);

        var batch = Batch("exit 0");
        batch.Database = "AUTRE";
        var invalid = await new SageBatchRunner().RunAsync(batch);
        Assert.False(invalid.Started);
        Assert.Contains("Aucun fichier « AUTRE.mae »", invalid.Error);

        // SPC mode without a server fails validation, so nothing is started.
        var spc = await new SageBatchRunner().RunAsync(new SageBatch { DefinitionKey = "cpta.lettrage", Spc = true, SpcServer = null! });
        Assert.False(spc.Started);
        Assert.Contains("Le serveur SPC est obligatoire.", spc.Error);
    }

    [Fact]
    public async Task RunAsync_stops_the_program_on_cancel_and_leaves_it_running_on_timeout()
    {
        // The token fires after 300 ms, long before the 30 s script ends. The runner stops the
        // process.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var stopped = await new SageBatchRunner().RunAsync(Batch("sleep 30"), null, cts.Token);
        Assert.True(stopped.Started);
        Assert.StartsWith("Traitement interrompu", stopped.Error);

        // The 200 ms timeout is shorter than the script. The runner stops waiting but leaves the
        // process running, so ExitCode stays null.
        var late = await new SageBatchRunner().RunAsync(Batch("sleep 1"), TimeSpan.FromMilliseconds(200));
        Assert.Null(late.ExitCode);
        Assert.Contains("il continue de tourner", late.Error);
    }
}
