/*
 * Drives a multi-database maintenance screen: it lists the server's databases with facts read from
 * SQL Server and a type classification, lets the user tick some, type new names and choose
 * options, then processes the selected bases one after another. ListBasesAsync fills Bases when
 * the screen initializes and again after every run. Run snapshots the selection, checks every
 * rename before touching anything, asks for confirmations, then applies each base's steps in a
 * fixed order. Failures for one base are collected and the loop moves on to the next base.
 * CurrentBase, CurrentOperation and OverallProgress report progress, and a summary dialog closes
 * the run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.App.ViewModels
{
    public partial class CreerFichiersSageViewModel : ViewModelBase
    {
        /// <summary>
        /// Read from AppSession.Current on every access, so each call uses whatever session is
        /// current at that moment.
        /// </summary>
        private static AppSession Session => AppSession.Current;

        public override string HelpKey => "creerfichierssage";

        /// <summary>
        /// Not cached: MaintenanceService.EstEleve runs on every read, including through
        /// ElevationWarning.
        /// </summary>
        public bool IsElevated => MaintenanceService.EstEleve();

        /// <summary>
        /// Empty when elevated; Run also inserts this text into the physical-file confirmation when
        /// not elevated.
        /// </summary>
        public string ElevationWarning => IsElevated ? "" : "Veuillez exécuter cette application en mode Administrateur pour renommer les fichiers LDF et MDF.";

        /// <summary>
        /// Rebuilt from scratch by ListBasesAsync; each row carries the Selected flag, NewName and
        /// Classification that Run reads.
        /// </summary>
        public ObservableCollection<SageFileDbRow> Bases { get; } = new();

        /// <summary>Dossier de destination des fichiers créés — facultatif : vide = pas de création.</summary>
        [ObservableProperty] private string _folder = "";

        /// <summary>
        /// FixAutoClose, RenameLogicalFiles and SetOwnerToSa are on by default, and any one of them
        /// triggers a single NormalizeAsync call that receives all three flags.
        /// </summary>
        [ObservableProperty] private bool _fixAutoClose = true;
        [ObservableProperty] private bool _renameLogicalFiles = true;
        [ObservableProperty] private bool _setOwnerToSa = true;
        /// <summary>
        /// The remaining options default to off; Run applies them in its own order: physical files,
        /// fill factor, reindex, log, database size, file creation, then detach.
        /// </summary>
        [ObservableProperty] private bool _reduceLog;
        [ObservableProperty] private bool _reduceDatabase;
        [ObservableProperty] private bool _reindex;
        [ObservableProperty] private bool _resetFillFactor;
        [ObservableProperty] private bool _renamePhysicalFiles;
        [ObservableProperty] private bool _detach;

        /// <summary>Où en est l'opération en cours — la base traitée, puis l'opération.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentStatus))] private string _currentBase = "";
        /// <summary>
        /// NotifyPropertyChangedFor raises a change on CurrentStatus whenever either of these two
        /// fields changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentStatus))] private string _currentOperation = "";
        /// <summary>
        /// Percentage from 0 to 100 of the selected bases already processed.
        /// </summary>
        [ObservableProperty] private double _overallProgress;

        /// <summary>
        /// With CurrentBase "X": an empty operation gives "Base : X", and "Réindexation" gives
        /// "Base : X — Réindexation". An empty base gives "" whatever the operation is.
        /// </summary>
        public string CurrentStatus =>
            string.IsNullOrEmpty(CurrentBase) ? ""
            : string.IsNullOrEmpty(CurrentOperation) ? $"Base : {CurrentBase}"
            : $"Base : {CurrentBase} — {CurrentOperation}";

        public CreerFichiersSageViewModel()
        {
            Title = "Maintenance des bases";
            Subtitle = "Renommage, maintenance et création des fichiers de liaison Sage (.gcm, .mae, .imo, .mdp), sur plusieurs bases à la fois";
        }

        /// <summary>
        /// Opening the screen only loads the database list; nothing is run.
        /// </summary>
        public override Task InitializeAsync() => ListBasesAsync();

        /// <summary>Libellé lisible du mode de récupération.</summary>
        private static string RecoveryLabel(string? raw) => raw?.ToUpperInvariant() switch
        {
            "SIMPLE" => "Simple",
            "FULL" => "Complet",
            "BULK_LOGGED" => "Journalisé en masse",
            _ => raw ?? ""
        };

        /// <summary>Charge les bases à chaque ouverture, pour que la colonne Type soit toujours à jour.</summary>
        private async Task ListBasesAsync()
        {
            // Bases is cleared so repeated loads do not duplicate rows, and the finally block
            // resets IsBusy even if a step throws.
            IsBusy = true;
            Bases.Clear();
            try
            {
                // Les colonnes de fait (auto-close, propriétaire, fichiers logiques, mode de
                // récupération) viennent directement de SQL Server.
                Dictionary<string, DatabaseInfo> info;
                // If the facts query fails, an empty case-insensitive dictionary is used, so every
                // row still appears with blank fact columns.
                try { info = await Session.Backup.GetDatabaseInfoAsync(); }
                catch { info = new Dictionary<string, DatabaseInfo>(StringComparer.OrdinalIgnoreCase); }

                foreach (var d in Session.Server.Databases)
                {
                    // When no entry exists, i stays null and every fact falls back to an empty
                    // string.
                    info.TryGetValue(d.Name, out var i);
                    Bases.Add(new SageFileDbRow
                    {
                        // Nom d'entreprise affiché.
                        Name = d.CompanyName,
                        Db = d,
                        AutoClose = i?.AutoClose ?? "",
                        Owner = i?.Owner ?? "",
                        LogicalDataName = i?.LogicalDataName ?? "",
                        LogicalLogName = i?.LogicalLogName ?? "",
                        RecoveryModelLabel = RecoveryLabel(i?.RecoveryModel)
                    });
                }

                // Classification runs in a second, sequential pass over all rows. A failure leaves
                // Classification null and shows "Indéterminé", which later keeps the base out of
                // Filter and out of Sage file creation.
                foreach (var row in Bases)
                {
                    try
                    {
                        row.Classification = await row.Db.GetClassificationAsync();
                        row.TypeLabel = row.Classification.Label;
                    }
                    catch { row.TypeLabel = "Indéterminé"; }
                }
            }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private void Browse()
        {
            // A cancelled dialog returns null and leaves Folder unchanged.
            var f = Dialogs.PickFolder("Dossier des fichiers Sage à créer");
            if (f is not null) Folder = f;
        }

        /// <summary>
        /// SelectAll and SelectNone overwrite the Selected flag on every row.
        /// </summary>
        [RelayCommand]
        private void SelectAll() => SetSelection(_ => true);

        [RelayCommand]
        private void SelectNone() => SetSelection(_ => false);

        /// <summary>Coche les bases d'un type donné.</summary>
        [RelayCommand]
        private void Filter(string? type)
        {
            // An unknown type string does nothing. Matching rows are only added to the selection,
            // so existing ticks are never cleared.
            if (!Enum.TryParse<SageDatabaseType>(type, out var wanted)) return;
            foreach (var b in Bases)
                if (b.Classification?.Matches(wanted) == true) b.Selected = true;
        }

        private void SetSelection(Func<SageFileDbRow, bool> predicate)
        {
            foreach (var b in Bases) b.Selected = predicate(b);
        }

        /// <summary>Refuse les renommages en double : deux bases à rebaptiser sous le même nom,
        /// ou un nouveau nom déjà porté par une base existante. On relève tout d'un coup, avant
        /// d'avoir renommé quoi que ce soit.</summary>
        private bool ValidateRenames(List<SageFileDbRow> renames)
        {
            // An empty list passes without any dialog.
            if (renames.Count == 0) return true;

            // Targets are trimmed and compared ignoring case, so "Compta" and " compta" on two
            // rows are reported as one duplicate.
            var dupTargets = renames.GroupBy(r => r.NewName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dupTargets.Count > 0)
            {
                Dialogs.Warn("Le même nouveau nom est utilisé pour plusieurs bases :\n" + string.Join(", ", dupTargets), "Maintenance des bases");
                return false;
            }

            // A target may equal its own current name ignoring case. Because Run selects renames
            // with an ordinal comparison, a case-only change such as "COMPTA" to "Compta" passes
            // here and is still renamed.
            var existing = Session.Server.Databases.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var taken = renames.Where(r => existing.Contains(r.NewName.Trim())
                && !string.Equals(r.NewName.Trim(), r.Db.Name, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.NewName.Trim()).ToList();
            if (taken.Count > 0)
            {
                Dialogs.Warn("Une base porte déjà ce nom sur le serveur :\n" + string.Join(", ", taken), "Maintenance des bases");
                return false;
            }
            return true;
        }

        [RelayCommand]
        private async Task Run()
        {
            // The selection is copied once, so the loop works on a fixed list.
            var selected = Bases.Where(b => b.Selected).ToList();
            if (selected.Count == 0) { Dialogs.Info("Sélectionnez au moins une base.", "BOSS"); return; }

            // A rename is a non-blank trimmed NewName that differs ordinally from the current
            // name.
            var renames = selected.Where(r => r.NewName.Trim() is { Length: > 0 }
                && !string.Equals(r.NewName.Trim(), r.Db.Name, StringComparison.Ordinal)).ToList();
            if (!ValidateRenames(renames)) return;

            var createFiles = !string.IsNullOrWhiteSpace(Folder);
            // Since three options default to true, this is usually true unless the user unticks
            // them.
            var hasMaintenance = FixAutoClose || RenameLogicalFiles || SetOwnerToSa || ReduceLog || ReduceDatabase || Reindex || ResetFillFactor || RenamePhysicalFiles || Detach;
            if (!createFiles && renames.Count == 0 && !hasMaintenance)
            {
                Dialogs.Info("Aucune opération à effectuer : indiquez un dossier de création, ou cochez au moins une option de renommage/maintenance.", "BOSS");
                return;
            }

            // The dialog lists every pending rename; declining cancels the whole run, not just the
            // renames.
            if (renames.Count > 0 && !Dialogs.Confirm(
                $"{renames.Count} base(s) vont être renommées :\n\n"
                + string.Join("\n", renames.Select(r => "   • " + r.Db.Name + "  →  " + r.NewName.Trim())) + "\n\n"
                + "Le renommage bascule momentanément la base en mono-utilisateur (déconnexion des sessions). Continuer ?",
                "Maintenance des bases"))
                return;

            // A non-elevated session only gets a warning inside the dialog; confirming still
            // proceeds.
            if (RenamePhysicalFiles && !Dialogs.Confirm(
                "Le renommage des fichiers .mdf/.ldf passe chaque base HORS LIGNE le temps du déplacement : "
                + "les utilisateurs connectés seront déconnectés.\n\n"
                + "BOSS doit tourner sur le serveur SQL, en tant qu'administrateur.\n"
                + (IsElevated ? "" : "\n⚠ " + ElevationWarning + "\n")
                + "\nContinuer ?",
                "Maintenance des bases"))
                return;

            // The folder is created only after all confirmations. If creation fails, the run
            // aborts before any base is touched.
            if (createFiles && !Directory.Exists(Folder))
            {
                if (!Dialogs.Confirm("Le dossier « " + Folder + " » n'existe pas. Le créer ?", "Maintenance des bases")) return;
                try { Directory.CreateDirectory(Folder); }
                catch (Exception ex) { Dialogs.Error("Création du dossier impossible : " + ex.Message, "Maintenance des bases"); return; }
            }

            IsBusy = true;
            OverallProgress = 0;
            var totalFiles = 0;
            var renamed = 0;
            var errors = new List<string>();
            var empty = new List<string>();
            var notEligible = new List<string>();
            var reindexReports = new List<string>();
            var fillFactorReports = new List<string>();
            var physicalReports = new List<string>();
            // The server name is captured once and passed to every file generation.
            var serverName = Session.Config.ServerName;
            try
            {
                var n = 0;
                foreach (var row in selected)
                {
                    n++;
                    CurrentBase = row.Name;
                    CurrentOperation = "";
                    // With 4 bases, starting base 2 shows 25%, and finishing it (the update after
                    // the catch) shows 50%.
                    OverallProgress = (n - 1) * 100.0 / selected.Count;

                    // Later steps use effectiveName, so they target the database under the name
                    // returned by RenameDatabaseAsync.
                    var effectiveName = row.Db.Name;   // nom après renommage éventuel
                    var wanted = row.NewName.Trim();

                    if (wanted.Length > 0 && !string.Equals(wanted, row.Db.Name, StringComparison.Ordinal))
                    {
                        CurrentOperation = "Renommage";
                        // A failed rename logs the error, advances progress and skips every other
                        // step for that base through continue.
                        try
                        {
                            effectiveName = await Session.Restore.RenameDatabaseAsync(row.Db.Name, wanted);
                            renamed++;
                        }
                        catch (Exception ex) { errors.Add($"{row.Db.Name} → {wanted} (renommage) : {ex.Message}"); OverallProgress = n * 100.0 / selected.Count; continue; }
                    }

                    // All remaining steps share one try. The first exception skips the rest of
                    // that base, including file creation and detach, and is logged under
                    // effectiveName.
                    try
                    {
                        if (FixAutoClose || RenameLogicalFiles || SetOwnerToSa)
                        {
                            CurrentOperation = "Normalisation";
                            await Session.Maintenance.NormalizeAsync(effectiveName, FixAutoClose, RenameLogicalFiles, SetOwnerToSa);
                        }
                        if (RenamePhysicalFiles)
                        {
                            CurrentOperation = "Renommage des fichiers";
                            var lines = await Session.Maintenance.RenamePhysicalFilesAsync(effectiveName);
                            physicalReports.Add($"{effectiveName} : {string.Join(" ; ", lines)}");
                        }
                        if (ResetFillFactor)
                        {
                            CurrentOperation = "Facteur de remplissage";
                            // Progress reports update CurrentOperation. When Total is 0 or less,
                            // only the Current text is shown.
                            var ffProgress = new Progress<IndexProgress>(p =>
                                CurrentOperation = p.Total <= 0 ? p.Current : $"Facteur de remplissage {p.Done}/{p.Total} — {p.Current}");
                            var ff = await Session.Maintenance.ResetFillFactorAsync(effectiveName, ffProgress);
                            // A line is reported only when some indexes were analyzed. Per-index
                            // errors are added to the errors list without stopping the base.
                            if (ff.Analyzed > 0)
                                fillFactorReports.Add($"{effectiveName} : {ff.Reset} index remis au défaut sur {ff.Analyzed} concerné(s)");
                            foreach (var err in ff.Errors) errors.Add($"{effectiveName} (facteur de remplissage) {err}");
                        }
                        if (Reindex)
                        {
                            CurrentOperation = "Réindexation";
                            var riProgress = new Progress<IndexProgress>(p =>
                                CurrentOperation = p.Total <= 0 ? p.Current : $"Réindexation {p.Done}/{p.Total} — {p.Current}");
                            var ri = await Session.Maintenance.ReindexAsync(effectiveName, riProgress);
                            // Unlike the fill-factor step, a reindex line is always reported, even
                            // when nothing was fragmented.
                            reindexReports.Add($"{effectiveName} : {ri.Rebuilt} index reconstruit(s), {ri.Reorganized} réorganisé(s) sur {ri.Analyzed} fragmenté(s)");
                            foreach (var err in ri.Errors) errors.Add($"{effectiveName} (réindexation) {err}");
                        }
                        if (ReduceLog)
                        {
                            CurrentOperation = "Réduction du journal";
                            await Session.Maintenance.ReduceLogAsync(effectiveName);
                        }
                        if (ReduceDatabase)
                        {
                            CurrentOperation = "Réduction de la base";
                            await Session.Maintenance.ReduceDatabaseAsync(effectiveName);
                        }
                        // Les fichiers Sage ne sont créés que pour une base identifiée comme
                        // application Sage 100 ou archive Sage 100.
                        var cls = row.Classification;
                        // Eligibility uses the classification loaded before the run, so it
                        // reflects the base as it was before any rename.
                        var eligible = cls is not null && (cls.Sage100 || cls.ArchiveSage100);
                        if (createFiles && eligible)
                        {
                            CurrentOperation = "Création des fichiers Sage";
                            var files = await Session.SageFiles.GenerateAsync(effectiveName, Folder, serverName);
                            // A base that yields zero files is listed separately and does not add
                            // to totalFiles.
                            if (files.Count == 0) empty.Add(effectiveName);
                            else totalFiles += files.Count;
                        }
                        else if (createFiles)
                        {
                            notEligible.Add(effectiveName);
                        }
                        // Detach comes last so that every earlier step still runs against an
                        // attached database.
                        if (Detach)
                        {
                            CurrentOperation = "Détachement";
                            await Session.Maintenance.DetachAsync(effectiveName);
                        }
                    }
                    catch (Exception ex) { errors.Add($"{effectiveName} : {ex.Message}"); }
                    OverallProgress = n * 100.0 / selected.Count;
                }
                // The server list is reloaded only when renames or detaches may have changed it.
                if (renamed > 0 || Detach) await Session.Server.ListDatabasesAsync();
            }
            finally { IsBusy = false; CurrentBase = ""; CurrentOperation = ""; }
            // The rows are rebuilt from the server, so the old row objects, with their selections
            // and new names, are discarded.
            await ListBasesAsync();

            // With a folder the summary starts with the file count; otherwise it starts with a
            // generic line.
            var summary = new StringBuilder(createFiles ? $"{totalFiles} fichier(s) créé(s) dans :\n{Folder}" : "Opérations effectuées.");
            if (renamed > 0) summary.Append($"\n\n{renamed} base(s) renommée(s).");
            if (physicalReports.Count > 0)
                summary.Append("\n\nRenommage des fichiers :\n").Append(string.Join("\n", physicalReports));
            if (fillFactorReports.Count > 0)
                summary.Append("\n\nFacteur de remplissage :\n").Append(string.Join("\n", fillFactorReports));
            if (reindexReports.Count > 0)
                summary.Append("\n\nRéindexation :\n").Append(string.Join("\n", reindexReports));
            if (createFiles && empty.Count > 0)
                summary.Append($"\n\nAucune application Sage détectée (aucun fichier) pour :\n{string.Join(", ", empty)}");
            if (createFiles && notEligible.Count > 0)
                summary.Append($"\n\nIgnorées pour la création des fichiers (ni Sage 100 ni Archive 100) :\n{string.Join(", ", notEligible)}");
            // Any collected error turns the summary into a warning; otherwise it is shown as
            // information.
            if (errors.Count > 0)
            {
                summary.Append("\n\nErreurs :\n").Append(string.Join("\n", errors));
                Dialogs.Warn(summary.ToString(), "Maintenance des bases");
            }
            else Dialogs.Info(summary.ToString(), "Maintenance des bases");
        }
    }
}
