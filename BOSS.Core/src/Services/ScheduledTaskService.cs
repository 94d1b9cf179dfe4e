/*
 * Registers or removes one daily Windows Task Scheduler task per backup plan by late-binding to
 * the Schedule.Service COM object, with each task running the given executable with a -plan:"name"
 * argument. The async wrappers run the blocking COM work on the thread pool. Each operation
 * creates, connects and finally releases its own service instance, so no state is shared between
 * calls. Failures are returned as (false, message) instead of being thrown. ManualCommand builds
 * an equivalent schtasks line for the user to run by hand.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BOSS.Core.Services;

/// <summary>Planification des sauvegardes via le service de planification de tâches Windows
/// (COM Schedule.Service) déclenchant le CLI BOSS, une tâche par plan.</summary>
public static class ScheduledTaskService
{
    /// <summary>
    /// Scheduler API constants: create-or-update registration, password logon, daily trigger and
    /// exec action.
    /// </summary>
    private const int TASK_CREATE_OR_UPDATE = 6;
    private const int TASK_LOGON_PASSWORD = 1;
    private const int TASK_TRIGGER_DAILY = 2;
    private const int TASK_ACTION_EXEC = 0;

    /// <summary>
    /// Creation and deletion both derive the name here, so DeleteAsync finds the task
    /// CreateDailyAsync made; plan "Nightly" gives "BOSS - Nightly".
    /// </summary>
    public static string TaskName(string planName) => "BOSS - " + planName;

    public static string CurrentUser => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>Commande schtasks équivalente pour une installation manuelle (affichée à
    /// l’utilisateur en repli d’échec).</summary>
    public static string ManualCommand(string exePath, string planName, TimeSpan time, string user)
        => ManualCommandFor(exePath, TaskName(planName), "-plan:\"" + planName + "\"", time, user);

    private static string ManualCommandFor(string exePath, string taskName, string arguments, TimeSpan time, string user)
    {
        // Inner quotes become \" so the arguments nest inside the quoted /TR value; -plan:"A"
        // turns into -plan:\"A\". The password stays a placeholder for the user to fill in.
        var tr = arguments.Replace("\"", "\\\"");
        return $"schtasks /Create /TN \"{taskName}\" /TR \"\\\"{exePath}\\\" {tr}\" " +
               $"/SC DAILY /ST {time:hh\\:mm} /RU \"{user}\" /RP \"<mot de passe>\" /F";
    }

    /// <summary>
    /// The token is only passed to Task.Run, so it can stop the work before it starts, but it does
    /// not interrupt a COM call already running.
    /// </summary>
    public static Task<(bool ok, string error)> CreateDailyAsync(string exePath, string planName,
        TimeSpan time, string user, string password, CancellationToken ct = default)
        => Task.Run(() => CreateDaily(exePath, TaskName(planName), "-plan:\"" + planName + "\"",
            $"Sauvegarde BOSS — plan « {planName} »", time, user, password), ct);

    public static Task<(bool ok, string error)> DeleteAsync(string planName, CancellationToken ct = default)
        => Task.Run(() => Delete(TaskName(planName)), ct);

    // Liaison tardive (dynamic) sur l’objet COM du planificateur.
    private static (bool ok, string error) CreateDaily(string exePath, string taskName, string arguments,
        string description, TimeSpan time, string user, string password)
    {
        object? service = null;
        try
        {
            var progType = Type.GetTypeFromProgID("Schedule.Service");
            if (progType is null) return (false, "Planificateur de tâches indisponible sur ce poste.");

            dynamic svc = Activator.CreateInstance(progType)!;
            // Kept in the outer variable so the finally block can release the object even when
            // Connect or a later call throws.
            service = svc;
            svc.Connect();

            var folder = svc.GetFolder("\\");
            var task = svc.NewTask(0);                      // flags réservés : 0
            task.RegistrationInfo.Description = description;
            task.RegistrationInfo.Author = "BOSS";

            task.Settings.Enabled = true;
            task.Settings.AllowDemandStart = true;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            task.Settings.StartWhenAvailable = true;        // rattrape un démarrage manqué
            task.Settings.ExecutionTimeLimit = "PT72H";
            task.Settings.MultipleInstances = 2;             // TASK_INSTANCES_IGNORE_NEW

            var trigger = task.Triggers.Create(TASK_TRIGGER_DAILY);
            // Today's date plus the time, written as local time without an offset; 02:30 gives
            // "yyyy-MM-ddT02:30:00" with today's date.
            var startLocal = DateTime.Today.Add(time);
            trigger.StartBoundary = startLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            trigger.DaysInterval = 1;
            trigger.Enabled = true;

            var action = task.Actions.Create(TASK_ACTION_EXEC);
            action.Path = exePath;
            action.Arguments = arguments;
            action.WorkingDirectory = Path.GetDirectoryName(exePath) ?? "";

            // Create-or-update replaces any existing task of the same name, so saving a plan again
            // overwrites its task. The task runs under the given account with a stored password,
            // and null leaves the default security descriptor.
            folder.RegisterTaskDefinition(
                taskName, task, TASK_CREATE_OR_UPDATE, user,
                password, TASK_LOGON_PASSWORD, null);

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, Describe(ex));
        }
        finally
        {
            Release(service);
        }
    }

    private static (bool ok, string error) Delete(string taskName)
    {
        object? service = null;
        try
        {
            var progType = Type.GetTypeFromProgID("Schedule.Service");
            if (progType is null) return (false, "Planificateur de tâches indisponible sur ce poste.");
            dynamic svc = Activator.CreateInstance(progType)!;
            service = svc;
            svc.Connect();
            var folder = svc.GetFolder("\\");
            // If the task is absent, the COM error is caught below and returned as a failure.
            folder.DeleteTask(taskName, 0);
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, Describe(ex));
        }
        finally
        {
            Release(service);
        }
    }

    private static string Describe(Exception ex)
    {
        // Casting to uint lets hex HRESULT literals above int.MaxValue, such as 0x80070005, match
        // directly; any other code falls back to the exception message.
        switch ((uint)ex.HResult)
        {
            case 0x80070005: return "Accès refusé : droits insuffisants pour créer la tâche.";
            case 0x8007052E: return "Compte ou mot de passe incorrect.";
            case 0x80070569: return "Le compte n'a pas le droit « Ouvrir une session en tant que tâche » (à accorder par un administrateur).";
            default: return ex.Message;
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            // Errors here are ignored because the operation's result is already decided.
            try { Marshal.FinalReleaseComObject(comObject); }
            catch { /* sans incidence */ }
        }
    }
}
