using System.Globalization;
using System.Text;
using BOSS.Core.Models;
using BOSS.Core.Security;

namespace BOSS.Core.Services;

/// <summary>
/// Transforms a <see cref="SageBatch"/> into a verified command line / .cmd file for Sage.
/// </summary>
public static class SageCommandBuilder
{
    /// <summary>
    /// Characters that make cmd.exe split or reinterpret an unquoted argument; a value containing
    /// any of them gets wrapped in double quotes.
    /// </summary>
    private static readonly char[] NeedQuote = { ' ', '<', '>', '!', '&', '|', '^' };

    public const string DateStorageFormat = "yyyy-MM-dd";
    /// <summary>
    /// An empty value becomes "" so the argument still occupies its slot instead of vanishing from
    /// the command line.
    /// </summary>
    public static string QuoteIfNeeded(string value)
    {
        if (value.Length == 0) return "\"\"";

        // On ne double pas une paire déjà entourée de guillemets.
        if (value.Length > 1 && value[0] == '"' && value[^1] == '"') return value;
        // Values without spaces or shell metacharacters are passed bare, e.g. MyBase stays MyBase
        // while My Base becomes "My Base".
        if (value.IndexOfAny(NeedQuote) < 0) return value;
        return "\"" + value + "\"";
    }

    /// <summary>
    /// Example: a'b\c becomes a\'b\\c, which is then wrapped as 'a\'b\\c' by FormatValue.
    /// </summary>
    private static string EscapeInner(string value)
    {
        // Escape order matters: backslash first (otherwise escapes get re-escaped).
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
    }

    /// <summary>Formats a raw string value according to the Sage parameter type, or returns null
    /// if it can't be serialized safely.</summary>
    public static string? FormatValue(SageBatchParam param, string raw)
    {
        // Blank input yields null, and callers treat null as "omit this parameter".
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();

        // Any kind not listed, and any value that fails to parse, returns null, which Validate
        // reports as unusable.
        return param.Kind switch
        {
            // Single-quoted string, with backslash, double and single quotes escaped.
            SageParamKind.Text or SageParamKind.FilePath =>
                "'" + EscapeInner(value) + "'",

            // Sage date literal is #dd/MM/yyyy#.
            SageParamKind.Date =>
                DateTime.TryParseExact(value, DateStorageFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                    ? "#" + d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "#"
                    : null,

            SageParamKind.Integer =>
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    ? i.ToString(CultureInfo.InvariantCulture) : null,

            // Point décimal ; on normalise virgule -> point.
            SageParamKind.Decimal =>
                decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var dec)
                    ? Math.Round(dec, 4).ToString("0.####", CultureInfo.InvariantCulture) : null,

            // Unquoted token, copied verbatim.
            SageParamKind.Enum => value,

            // Sage boolean: only 1 enables an option, 0 disables it.
            SageParamKind.Boolean => (value == "1" || value == "true" || value == "True") ? "1"
                : (value == "0" || value == "false" || value == "False") ? "0" : null,

            _ => null
        };
    }

    /// <summary>Builds the -cmd action from a definition and a batch.</summary>
    public static string BuildAction(SageBatch batch, SageBatchDefinition def)
    {
        var args = new List<string>();
        foreach (var param in def.Parameters)
        {
            // A missing key leaves raw null, treated as empty.
            batch.Values.TryGetValue(param.Name, out var raw);
            var formatted = FormatValue(param, raw ?? "");
            // Empty parameters are omitted, not passed as ''.
            if (formatted != null) args.Add($"{param.Name}={formatted}");
        }
        // Example: command X, method Y and two values give X.Y(A='v',B=3); with no method it is
        // X(A='v',B=3).
        return $"{def.Command}{(string.IsNullOrEmpty(def.Method) ? "" : "." + def.Method)}({string.Join(",", args)})";
    }

    /// <summary>Builds the full command line, with the executable's path.</summary>
    public static SageCommandLine Build(SageBatch batch, SageBatchDefinition def, SageLinkFiles files)
    {
        var sb = new StringBuilder();
        // Joins every part with exactly one space and no leading space.
        void Add(string s) { if (sb.Length > 0) sb.Append(' '); sb.Append(s); }

        // An SPC field left null still builds its switch, so Validate's errors can show the line.
        if (batch.Spc)
        {
            // SPC mode: the files aren't on disk, so the site is designated by its address and login.
            Add($"-server={QuoteIfNeeded(batch.SpcServer ?? "")}");
            Add($"-database={QuoteIfNeeded(batch.SpcDatabase ?? "")}");
            Add($"-company={QuoteIfNeeded(batch.SpcCompany ?? "")}");
        }
        else
        {
            Add(QuoteIfNeeded(files.AppFile));
            // Fichier comptable chargé en plus, pour les applications qui en ont besoin.
            if (SageAppInfo.For(def.App).NeedsCompanionMae && !string.IsNullOrWhiteSpace(files.CompanyFile))
                Add(QuoteIfNeeded(files.CompanyFile));
        }

        if (!string.IsNullOrWhiteSpace(batch.User))
            Add($"-u={QuoteIfNeeded(batch.User)}");

        if (batch.UsePassword)
        {
            // The password is only decrypted here, at build time; an empty result adds no -p
            // switch.
            var pwd = SecretProtector.Unprotect(batch.ProtectedPassword);
            if (pwd.Length > 0) Add($"-p={QuoteIfNeeded(pwd)}");
        }

        // The cloud-only switches come after login and before -cmd, keeping the same order as the
        // local arguments.
        if (batch.Spc)
        {
            Add("-batch");

            Add("-optAzure");

            // Hardware tier for the processing.
            Add(batch.SpcPremium ? "-opt100" : "-opt30");

            // The bank switch depends on the Protocole value being SFB, compared without regard to
            // case.
            if (batch.Values.TryGetValue("Protocole", out var protocole)
                && string.Equals(protocole, "SFB", StringComparison.OrdinalIgnoreCase))
            {
                Add("-optBq");
                // Only passed when filled in.
                if (!string.IsNullOrWhiteSpace(batch.SpcCrmId))
                    Add($"-crmId={QuoteIfNeeded(batch.SpcCrmId)}");
            }

            // The bank path is only sent when this definition actually has a Protocole parameter.
            if (def.Parameters.Any(p => p.Name == "Protocole") && !string.IsNullOrWhiteSpace(batch.SpcBankPath))
                Add($"-compath={QuoteIfNeeded(batch.SpcBankPath)}");
        }

        // The action is always wrapped in double quotes because its single-quoted values may
        // contain spaces and commas.
        Add($"-cmd=\"{BuildAction(batch, def)}\"");

        // -all and -noprompt are dropped when the definition doesn't allow them, whatever the
        // batch asks for.
        if (batch.AllCompanies && def.AllowsAll) Add("-all");
        if (batch.Silent) Add("-s");
        if (batch.NoPrompt && def.AllowsNoPrompt) Add("-noprompt");
        if (batch.Quit) Add("-q");

        return new SageCommandLine(batch.ExePath, sb.ToString());
    }

    /// <summary>Builds the content of the batch file.</summary>
    public static string BuildCmdFile(SageBatch batch, SageBatchDefinition def, SageLinkFiles files)
    {
        var line = Build(batch, def, files);
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine($"REM Tâche Sage « {batch.Name} » générée par BOSS");
        sb.AppendLine($"REM {def.Label}{(batch.Database.Length > 0 ? " — base " + batch.Database : "")}");
        sb.AppendLine();
        // In a .cmd file a single % starts a variable expansion, so each one is doubled to reach
        // Sage unchanged; the plain command line returned by Build keeps single %.
        sb.AppendLine(line.FullLine.Replace("%", "%%")); // escape for a .cmd file
        return sb.ToString();
    }

    /// <summary>Checks everything that could make Sage silently do nothing, before running.</summary>
    public static IReadOnlyList<string> Validate(SageBatch batch, SageBatchDefinition def, SageLinkFiles files)
    {
        var errors = new List<string>();
        var app = SageAppInfo.For(def.App);

        // Only one executable error is reported, checked in order: missing, not on disk, wrong
        // file name.
        if (string.IsNullOrWhiteSpace(batch.ExePath))
            errors.Add($"L'exécutable de {app.Label} n'est pas renseigné.");
        else if (!File.Exists(batch.ExePath))
            errors.Add($"L'exécutable « {batch.ExePath} » est introuvable sur ce poste.");
        else if (!string.Equals(Path.GetFileName(batch.ExePath), app.ExeName, StringComparison.OrdinalIgnoreCase))
            // Picking a file that exists isn't enough: it must be the very app this task is for.
            errors.Add($"L'exécutable « {Path.GetFileName(batch.ExePath)} » ne correspond pas à {app.Label}, qui attend {app.ExeName}.");

        if (batch.Spc)
        {
            // Address, database and company are all that designate the site when nothing is on disk.
            if (string.IsNullOrWhiteSpace(batch.SpcServer)) errors.Add("Le serveur SPC est obligatoire.");
            if (string.IsNullOrWhiteSpace(batch.SpcDatabase)) errors.Add("La base SPC est obligatoire.");
            if (string.IsNullOrWhiteSpace(batch.SpcCompany)) errors.Add("La société SPC est obligatoire.");
            if (string.IsNullOrWhiteSpace(batch.User))
                errors.Add("L'utilisateur est obligatoire en SPC : indiquez l'adresse Sage ID utilisée pour se connecter au site.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(batch.Database))
                errors.Add("La base de données est obligatoire.");

            if (string.IsNullOrWhiteSpace(batch.SageFilesRoot))
                errors.Add("Le dossier des raccourcis Sage est obligatoire.");
            else if (!Directory.Exists(batch.SageFilesRoot))
                errors.Add($"Le dossier « {batch.SageFilesRoot} » est introuvable.");

            // Link-file lookups are skipped when an earlier error exists, since an empty AppFile
            // would only restate a missing base or folder.
            if (errors.Count == 0 && string.IsNullOrWhiteSpace(files.AppFile))
                errors.Add($"Aucun fichier « {batch.Database}{app.Extension} » sous « {batch.SageFilesRoot} » " +
                           "(ni dans ses sous-dossiers). Vérifiez le dossier, ou générez le raccourci depuis " +
                           "Administrateur ▸ Maintenance des bases.");

            if (errors.Count == 0 && app.NeedsCompanionMae && string.IsNullOrWhiteSpace(files.CompanyFile))
                // These applications need the base's .mae in addition to their own file.
                errors.Add($"Aucun fichier comptable « {batch.Database}.mae » sous « {batch.SageFilesRoot} ». " +
                           $"{app.Label} en a besoin en plus de son propre fichier {app.Extension}.");
        }

        // Only Boolean parameters whose stored value is exactly "1" count as a checked option.
        if (def.RequiresAtLeastOneOption &&
            !def.Parameters.Any(p => p.Kind == SageParamKind.Boolean && batch.Values.TryGetValue(p.Name, out var v) && v == "1"))
        {
            errors.Add("Cochez au moins une option : sans cela le traitement serait sans effet (Sage grise d'ailleurs son bouton OK dans ce cas).");
        }

        foreach (var param in def.Parameters)
        {
            batch.Values.TryGetValue(param.Name, out var raw);
            var empty = string.IsNullOrWhiteSpace(raw);

            // Required-and-empty reports one error and skips the format check.
            if (param.Required && empty)
            {
                errors.Add($"« {param.Label} » est obligatoire.");
                continue;
            }
            if (empty) continue;

            // Reuses FormatValue so validation rejects exactly what Build would silently drop.
            if (FormatValue(param, raw!) == null)
            {
                errors.Add($"« {param.Label} » : valeur non exploitable ({raw}).");
                continue;
            }

            // Range checks use the raw text with the current culture, unlike FormatValue's
            // invariant parse; they only run once formatting succeeded.
            if (param.Kind == SageParamKind.Integer && int.TryParse(raw, out var n))
            {
                if (param.Min is { } min && n < min) errors.Add($"« {param.Label} » doit être au moins {min}.");
                if (param.Max is { } max && n > max) errors.Add($"« {param.Label} » ne peut pas dépasser {max}.");
            }
        }
        return errors;
    }
}
