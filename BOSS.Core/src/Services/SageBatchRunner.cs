using System.Diagnostics;
using System.IO;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>Issue de l'exécution d'un <see cref="SageBatch"/>.</summary>
public sealed record SageBatchResult(bool Started, int? ExitCode, string CommandLine, string? Error)
{
    /// <summary>
    /// Vrai si le traitement a démarré, s'est terminé avec le code 0 et sans erreur.
    /// </summary>
    public bool Succeeded => Started && ExitCode == 0 && Error is null;
}

/// <summary>
/// Lance les traitements Sage décrits par les fiches d'exécution.
/// </summary>
public sealed class SageBatchRunner
{
    /// <summary>
    /// Sans <paramref name="timeout"/>, attend la fin du processus. Au-delà du timeout, le
    /// processus n'est <em>pas</em> interrompu : le traitement continue tout seul. Pour arrêter
    /// net, annulez <paramref name="ct"/>.
    /// </summary>
    public async Task<SageBatchResult> RunAsync(SageBatch batch, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // A job whose key no longer exists in the catalog stops here, before any install lookup.
        SageBatchDefinition? def = SageBatchDefinition.Find(batch.DefinitionKey);
        if (def is null)
        {
            // Not started, so no exit code and an empty command line.
            return new SageBatchResult(false, null, "", $"Tâche « {batch.Name} » : type de traitement inconnu ({batch.DefinitionKey}).");
        }

        // Searches only the job's own root folder for link files.
        var locator = new SageInstallLocator();
        SageLinkFiles db = locator.Resolve(locator.IndexLinkFiles([batch.SageFilesRoot]),
            batch.Database, def.App);
        // Build still runs on validation failure so the error result can show the line that would
        // have been used.
        IReadOnlyList<string> errors = SageCommandBuilder.Validate(batch, def, db);
        SageCommandLine cmd = SageCommandBuilder.Build(batch, def, db);
        if (errors.Count > 0)
        {
            return new SageBatchResult(false, null, cmd.FullLine, string.Join(" ", errors));
        }

        // Working directory is the executable's folder, falling back to the current directory when
        // the path has no folder part.
        var psi = new ProcessStartInfo
        {
            FileName = cmd.ExePath,
            Arguments = cmd.Arguments,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(cmd.ExePath) ?? Environment.CurrentDirectory
        };

        // Any exception from start or wait becomes a not-started result carrying only its message.
        try
        {
            using Process? process = Process.Start(psi);
            if (process is null)
            {
                return new SageBatchResult(false, null, cmd.FullLine, "Le processus n'a pas pu être démarré.");
            }

            // The linked source fires on either the caller's token or the time limit; the filters
            // below tell them apart.
            if (timeout is { } limit)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(limit);
                try
                {
                    await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Caller cancellation wins even if the time limit expired at the same moment.
                    return Interrompu(process, cmd);
                }
                catch (OperationCanceledException)
                {
                    // Le processus est censé finir tout seul : on ne le tue pas au timeout.
                    return new SageBatchResult(true, null, cmd.FullLine,
                        $"Le traitement n'était pas terminé au bout de {limit.TotalMinutes:0} minute(s) ; " +
                        "il continue de tourner. Utilisez « Arrêter » pour l'interrompre, ou consultez " +
                        "le journal de traitement Sage.");
                }
            }
            else
            {
                try
                {
                    await process.WaitForExitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return Interrompu(process, cmd);
                }
            }

            // Reached only after the process exited, so ExitCode is readable here.
            return new SageBatchResult(true, process.ExitCode, cmd.FullLine, null);
        }
        catch (Exception e)
        {
            return new SageBatchResult(false, null, cmd.FullLine, e.Message);
        }
    }

    /// <summary>
    /// Tue le processus et ses descendants ; l'avertissement explique qu'une session peut
    /// rester ouverte sur la base.
    /// </summary>
    private static SageBatchResult Interrompu(Process process, SageCommandLine cmd)
    {
        try
        {
            // The process may have ended between cancellation and this check.
            if (!process.HasExited)
            {
                // Kills children too, since the launched program may start further processes.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception e)
        {
            // Started stays true: the process ran even though stopping it failed.
            return new SageBatchResult(true, null, cmd.FullLine,
                "Arrêt demandé, mais le processus n'a pas pu être interrompu : " + e.Message);
        }

        return new SageBatchResult(true, null, cmd.FullLine,
            "Traitement interrompu à votre demande. Une session Sage peut rester ouverte sur la " +
            "base : vérifiez-la avant de relancer.");
    }
}
