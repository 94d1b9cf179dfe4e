namespace BOSS.App.Infrastructure;

/// <summary>Lien vers l'éditeur de requêtes affiché : insère un texte au curseur (null sans éditeur).</summary>
public static class QueryEditorBridge
{
    public static Action<string>? InsertAtCaret { get; set; }
}
