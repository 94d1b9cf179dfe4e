namespace BOSS.App.Help;

/// <summary>Aide d'une fonction : un titre, puis des paragraphes et des puces (« - »).</summary>
public sealed record HelpTopic(string Title, string Body);

/// <summary>Entrée de la table des matières : clé de l'aide, section et contenu.</summary>
public sealed record HelpEntry(string Key, string Section, HelpTopic Topic);
