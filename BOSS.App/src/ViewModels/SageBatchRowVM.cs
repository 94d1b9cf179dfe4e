using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BOSS.Core.Models;
using BOSS.Core.Services;
using BOSS.App.Infrastructure;

namespace BOSS.App.ViewModels;

/// <summary>Ligne "Traitement" de la liste principale : wrapper ObservableObject autour de SageBatch.</summary>
public partial class SageBatchRowVM : ObservableObject
{
    /// <summary>Le domaine Core correspondant ; exposé publiquement pour les actions (boutons de la barre).</summary>
    public SageBatch Model { get; }

    public SageBatchRowVM(SageBatch model)
    {
        Model = model;
    }

    public string Name
    {
        get => Model.Name;
        set { Model.Name = value; OnPropertyChanged(nameof(Name)); }
    }

    /// <summary>
    /// "?" marks a batch whose definition key no longer matches any known definition.
    /// </summary>
    public string Treatment => SageBatchDefinition.Find(Model.DefinitionKey)?.Label ?? "?";

    /// <summary>
    /// An unknown definition gives an empty application label rather than "?".
    /// </summary>
    public string Application =>
        SageBatchDefinition.Find(Model.DefinitionKey) is { } d ? SageAppInfo.For(d.App).Label : "";

    public string Database => Model.Database;

    /// <summary>
    /// These three are computed from Model, so they do not raise change notifications on their own;
    /// call this after Model changes.
    /// </summary>
    public void RefreshSummary()
    {
        OnPropertyChanged(nameof(Treatment));
        OnPropertyChanged(nameof(Application));
        OnPropertyChanged(nameof(Database));
    }
}
