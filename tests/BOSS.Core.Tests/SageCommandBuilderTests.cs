using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class SageCommandBuilderTests
{
    private static SageBatchDefinition Def(string key) => SageBatchDefinition.Find(key)!;

    [Fact]
    public void Build_writes_files_login_action_and_switches()
    {
        var batch = new SageBatch
        {
            ExePath = @"C:\Sage\GecoMaes.exe", User = "Jean Dupont", AllCompanies = true, NoPrompt = true,
            Values = { ["Transfert"] = "1", ["PeriodeDeb"] = "2024-01-31", ["Souche"] = "N°1 d'achat", ["Devise"] = "" }
        };
        // The .gcm file is passed before the accounting .mae.
        var line = SageCommandBuilder.Build(batch, Def("cial.majcomptaauto"), new SageLinkFiles(@"C:\Raccourcis\BIJOU.gcm", @"C:\Raccourcis\BIJOU.mae"));

        // The user is quoted because it contains a space. The ISO date becomes #31/01/2024#, text
        // goes in single quotes with \' for an apostrophe, and the empty Devise is left out.
        Assert.Equal(@"C:\Raccourcis\BIJOU.gcm C:\Raccourcis\BIJOU.mae -u=""Jean Dupont"" " +
                     @"-cmd=""MajComptaAuto.Execute(Transfert=1,PeriodeDeb=#31/01/2024#,Souche='N°1 d\'achat')"" -s -q",
                     line.Arguments);
        // FullLine is the executable, one space, then Arguments.
        Assert.Equal(@"C:\Sage\GecoMaes.exe " + line.Arguments, line.FullLine);
    }

    [Fact]
    public void Build_passes_checked_flags_only_and_no_method_when_none()
    {
        // The empty RecalCMUP flag is left out, and the decimal comma of "1,5" is written as
        // "1.5".
        var batch = new SageBatch { Values = { ["RecalQuantite"] = "1", ["RecalCMUP"] = "", ["Ecart"] = "1,5" } };
        var action = SageCommandBuilder.BuildAction(batch, Def("cial.reajustcumuls"));
        // This definition has no method, so no ".Execute" follows the action name.
        Assert.Equal("ReajustCumuls(RecalQuantite=1,Ecart=1.5)", action);
    }

    [Fact]
    public void Build_in_spc_mode_designates_the_site_and_bank_switches()
    {
        var batch = new SageBatch
        {
            Spc = true, SpcServer = "srv", SpcDatabase = "base", SpcCompany = "SOC", SpcPremium = false,
            SpcCrmId = "42", SpcBankPath = @"C:\Com", User = "a@b.fr", Silent = false, Quit = false,
            Values = { ["Protocole"] = "SFB" }
        };
        // In SPC mode the -server, -database and -company switches take the place of the link
        // files. With Silent and Quit false, -s and -q are left out.
        var args = SageCommandBuilder.Build(batch, Def("mdp.incorporelcr"), SageLinkFiles.None).Arguments;
        Assert.Equal(@"-server=srv -database=base -company=SOC -u=a@b.fr -batch -optAzure -opt30 -optBq -crmId=42 -compath=C:\Com " +
                     @"-cmd=""IncorporeLCR.Execute(Protocole=SFB)""", args);
    }

    [Fact]
    public void BuildCmdFile_doubles_percent_signs()
    {
        var batch = new SageBatch { Name = "Import", Database = "BIJOU", ExePath = @"C:\Sage\Maestria.exe", Values = { ["Fichier"] = @"C:\in\100%.txt" } };
        var text = SageCommandBuilder.BuildCmdFile(batch, Def("cpta.importsage"), new SageLinkFiles(@"C:\r\BIJOU.mae", ""));
        Assert.StartsWith("@echo off", text);
        Assert.Contains("REM Importer un fichier au format Sage 30 / 100 — base BIJOU", text);
        // % is doubled so cmd.exe does not expand it, and backslashes are doubled inside quoted
        // values.
        Assert.Contains(@"Fichier='C:\\in\\100%%.txt'", text);
    }

    [Fact]
    public void Validate_reports_missing_executable_base_folder_and_required_values()
    {
        // Errors come in a fixed order: executable, base, shortcut folder, then the required
        // fields of the definition.
        var errors = SageCommandBuilder.Validate(new SageBatch(), Def("cpta.importparam"), SageLinkFiles.None);
        Assert.Equal(
        [
            "L'exécutable de Comptabilité n'est pas renseigné.",
            "La base de données est obligatoire.",
            "Le dossier des raccourcis Sage est obligatoire.",
            "« Fichier à importer » est obligatoire.",
            "« Format d'import paramétrable » est obligatoire."
        ], errors);
    }

    [Fact]
    public void Validate_rejects_wrong_executable_missing_companion_and_unusable_values()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(dir, "autre.exe");
        File.WriteAllText(exe, "");
        var batch = new SageBatch { ExePath = exe, Database = "BIJOU", SageFilesRoot = dir, Values = { ["PeriodeDeb"] = "pas une date" } };

        var errors = SageCommandBuilder.Validate(batch, Def("cial.majcomptaauto"), SageLinkFiles.None);
        // The executable's file name must match the one expected for the treatment's application.
        Assert.Contains(errors, e => e.Contains("attend " + SageAppInfo.For(SageApp.GestionCommerciale).ExeName));
        // An unreadable value is reported along with the raw text.
        Assert.Contains("« Période du » : valeur non exploitable (pas une date).", errors);

        File.Move(exe, Path.Combine(dir, SageAppInfo.For(SageApp.GestionCommerciale).ExeName));
        batch.ExePath = Path.Combine(dir, SageAppInfo.For(SageApp.GestionCommerciale).ExeName);
        batch.Values.Clear();
        // Gestion commerciale also needs the accounting .mae next to its .gcm. Once the executable
        // is right, that is the only error left.
        var companion = SageCommandBuilder.Validate(batch, Def("cial.majcomptaauto"), new SageLinkFiles(Path.Combine(dir, "BIJOU.gcm"), ""));
        Assert.Single(companion);
        Assert.StartsWith("Aucun fichier comptable « BIJOU.mae »", companion[0]);
    }

    [Fact]
    public void Validate_requires_one_checked_option_and_spc_site()
    {
        // "0" counts as unchecked. The flag check must not also report the value as unusable.
        var batch = new SageBatch { Spc = true, ExePath = "x", Values = { ["RecalQuantite"] = "0" } };
        var errors = SageCommandBuilder.Validate(batch, Def("cial.reajustcumuls"), SageLinkFiles.None);
        Assert.Contains("Le serveur SPC est obligatoire.", errors);
        Assert.Contains(errors, e => e.StartsWith("L'utilisateur est obligatoire en SPC"));
        Assert.Contains(errors, e => e.StartsWith("Cochez au moins une option"));
        Assert.DoesNotContain(errors, e => e.Contains("non exploitable"));
    }
}
