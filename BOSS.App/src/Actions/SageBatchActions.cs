using System.Windows;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.Actions;

/// <summary>Actions de la barre d'outils des Tâches Sage : copier, exporter en .cmd, tester, arrêter.</summary>
public sealed class SageBatchActions
{
    private CancellationTokenSource? _run;

    public bool IsRunning => _run != null;

    public static void CopyCommand(string commandLine) => Clipboard.SetText(commandLine);

    /// <summary>Enregistre le script .cmd de la tâche ; rend son chemin, ou null si l'utilisateur annule.</summary>
    public static string? ExportCmd(SageBatch batch, SageBatchDefinition def, SageLinkFiles files)
    {
        var path = Dialogs.SaveFile("Script de commandes (*.cmd)|*.cmd", "cmd", "Exporter la tâche en .cmd");
        if (path == null) return null;
        // cmd.exe lit un .cmd dans la page de code OEM de la console (850 en français), pas en UTF-8.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var oem = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        File.WriteAllText(path, SageCommandBuilder.BuildCmdFile(batch, def, files), oem);
        return path;
    }

    /// <summary>Lance la tâche et attend sa fin ; <see cref="Stop"/> l'interrompt.</summary>
    public async Task<SageBatchResult> RunAsync(SageBatch batch)
    {
        _run = new CancellationTokenSource();
        try { return await new SageBatchRunner().RunAsync(batch, null, _run.Token); }
        finally
        {
            _run.Dispose();
            _run = null;
        }
    }

    public void Stop() => _run?.Cancel();

    /// <summary>Message de fin d'un test, avec le code de sortie.</summary>
    public static string Describe(SageBatchResult result) =>
        result.Succeeded ? "Traitement terminé (code de sortie 0)."
        : result.ExitCode is { } code ? $"Traitement terminé avec le code de sortie {code}." + (result.Error is null ? "" : "\n" + result.Error)
        : result.Error ?? "Le traitement n'a pas abouti.";
}
