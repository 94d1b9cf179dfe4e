using BOSS.Core.Data;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class StoreTests
{
    private static string TempFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "store.json");

    [Fact]
    public void SageBatchStore_round_trips_tasks_and_finds_by_name_ignoring_case()
    {
        var path = TempFile();
        var batch = new SageBatch { Name = "Compta du soir", DefinitionKey = "cial.majcomptaauto", Database = "BIJOU", Values = { ["Transfert"] = "1" } };
        // SaveRaw writes the serialized text as given, so this also checks Serialize against Load.
        SageBatchStore.SaveRaw(SageBatchStore.Serialize([batch, new SageBatch { Name = "Autre" }]), path);

        // Names match without regard to case. An unknown name gives null.
        var found = SageBatchStore.Find("COMPTA DU SOIR", path)!;
        Assert.Equal(("cial.majcomptaauto", "BIJOU", "1"), (found.DefinitionKey, found.Database, found.Values["Transfert"]));
        Assert.Null(SageBatchStore.Find("absente", path));
        Assert.Equal(2, SageBatchStore.Load(path).Count);
    }

    [Fact]
    public void Stores_give_an_empty_list_for_missing_or_corrupt_files()
    {
        var path = TempFile();
        // A missing file and broken JSON both give an empty list, not an exception, and this holds
        // for both stores.
        Assert.Empty(SageBatchStore.Load(path));
        File.WriteAllText(path, "{ pas du json");
        Assert.Empty(SageBatchStore.Load(path));
        Assert.Empty(PlanStore.Load(path));
    }

    [Fact]
    public void PlanStore_round_trips_plans()
    {
        var path = TempFile();
        var plan = new MaintenancePlan
        {
            Name = "Nuit", Types = [SageDatabaseType.Sage100, SageDatabaseType.Paie], BackupFolder = @"D:\Sauv",
            Compress = true, RetentionDays = 7, IgnoredDatabases = ["TEST"], ScheduledTime = "22:00"
        };
        PlanStore.Save([plan], path);

        var loaded = Assert.Single(PlanStore.Load(path));
        // The list of base types keeps its order.
        Assert.Equal([SageDatabaseType.Sage100, SageDatabaseType.Paie], loaded.Types);
        Assert.Equal((@"D:\Sauv", true, 7, "TEST", "22:00"),
            (loaded.BackupFolder, loaded.Compress, loaded.RetentionDays, loaded.IgnoredDatabases[0], loaded.ScheduledTime));
    }

    [Fact]
    public async Task RunByNameAsync_reports_an_unknown_plan_as_not_run()
    {
        // Default connection settings. An unknown plan name must give false, not throw.
        var sql = new SqlExecutor(new ConnectionStringFactory(new ConnectionConfig()));
        var maintenance = new MaintenanceService(sql);
        var runner = new PlanRunner(new SageServer(sql), new BackupService(sql, maintenance), maintenance);
        Assert.False(await runner.RunByNameAsync("plan absent"));
    }
}
