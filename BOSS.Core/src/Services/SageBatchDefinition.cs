/*
 * Defines a static catalog of scriptable Sage batch types, one entry per company application and
 * command, each carrying its launch settings and the parameters a batch may fill in. Private
 * helpers build the shared parameter descriptions and the two protocol choice lists that the
 * catalog entries reuse. Callers look an entry up with Find by its key, as the runner does with a
 * saved batch's DefinitionKey, or list the entries of one application with ForApp. All of these
 * read the same Catalog field, which never changes after type initialization.
 */
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>Type de traitement scriptable, avec sa configuration de lancement.</summary>
public sealed class SageBatchDefinition
{
    /// <summary>Clé stable, référencée par <see cref="SageBatch.DefinitionKey"/>.</summary>
    public required string Key { get; init; }

    /// <summary>Société à ouvrir.</summary>
    public required SageApp App { get; init; }

    /// <summary>
    /// Label is required but Description is optional: several entries, such as mdp.incorporelcr and
    /// mdp.importparam, leave it null, so any code that shows it must handle null.
    /// </summary>
    public required string Label { get; init; }

    public string? Description { get; init; }

    /// <summary>Nom de la commande Sage.</summary>
    public required string Command { get; init; }

    /// <summary>
    /// Defaults to false, and in the catalog only cial.majcomptaauto sets it to true.
    /// </summary>
    public bool CaseSensitive { get; init; }

    /// <summary>
    /// Set on every incorporation entry and on mdp.editefichiersbancaires. No import entry sets it,
    /// nor do lettrage, majcomptaauto, reajustcumuls or picking.
    /// </summary>
    public bool AllowsAll { get; init; }

    /// <summary>
    /// Only mdp.editefichiersbancaires sets it. Its Description ties it to sending the printout to
    /// the default printer without showing the print window.
    /// </summary>
    public bool AllowsNoPrompt { get; init; }

    /// <summary>Méthode appelée sur la commande.</summary>
    public string Method { get; init; } = "Execute";

    /// <summary>
    /// Defaults to an empty collection, so entries that declare no parameters get an empty list
    /// rather than null. Examples are cpta.lettrage, cpta.incorporeextraitparam and cial.picking.
    /// </summary>
    public IReadOnlyList<SageBatchParam> Parameters { get; init; } = [];

    /// <summary>Au moins l'une des options du traitement doit être cochée.</summary>
    public bool RequiresAtLeastOneOption { get; init; }

    /// <summary>
    /// Only cpta.incorporeextrait uses this list. The second argument of each choice is the token
    /// that the "Aucun" default of Protocole is matched against. This field and ProtocoleAvecSfb
    /// must stay declared above Catalog, because static initializers run in textual order and
    /// Catalog calls Protocole with them.
    /// </summary>
    private static readonly SageEnumChoice[] ProtocoleSansSfb =
    [
        new("Aucun protocole", "Aucun"),
        new("Avec Direct", "Direct")
    ];

    /// <summary>
    /// Adds the SFB choice to the two in ProtocoleSansSfb. The same array instance is passed to
    /// every protocol parameter in the Trésorerie and Moyens de paiement entries.
    /// </summary>
    private static readonly SageEnumChoice[] ProtocoleAvecSfb =
    [
        new("Aucun protocole", "Aucun"),
        new("Avec Direct", "Direct"),
        new("Avec Sage Flux Bancaire", "SFB")
    ];

    /// <summary>
    /// Written as a method rather than a shared field, so each `new()` call gives every catalog
    /// entry its own SageBatchParam instance. It is not Required, and its hint says an empty value
    /// falls back to the default session.
    /// </summary>
    private static SageBatchParam Session() => new()
    {
        Name = "Session",
        Label = "Session de communication bancaire",
        Kind = SageParamKind.Text,
        Hint = "Intitulé de la session paramétrée dans Sage. Vide = session par défaut."
    };

    /// <summary>
    /// DefaultValue "Aucun" must match the Token of a choice in both lists, which it does in each.
    /// </summary>
    private static SageBatchParam Protocole(SageEnumChoice[] choices) => new()
    {
        Name = "Protocole",
        Label = "Protocole",
        Kind = SageParamKind.Enum,
        Choices = choices,
        DefaultValue = "Aucun"
    };

    /// <summary>
    /// Required file parameter named "Fichier". The filter follows the file-dialog format of
    /// alternating label|pattern pairs, with ';' separating several patterns inside one pair. Here
    /// that gives two pairs: .txt/.csv, then all files.
    /// </summary>
    private static SageBatchParam FichierAImporter() => new()
    {
        Name = "Fichier",
        Label = "Fichier à importer",
        Kind = SageParamKind.FilePath,
        Required = true,
        FileFilter = "Fichiers d'import (*.txt;*.csv)|*.txt;*.csv|Tous les fichiers (*.*)|*.*"
    };

    /// <summary>
    /// Named "Format" and required. It is always paired with FichierAImporter, in that order, in
    /// the three importparam entries (cpta, tres and mdp), while cpta.importsage takes only the
    /// file.
    /// </summary>
    private static SageBatchParam FormatDImport() => new()
    {
        Name = "Format",
        Label = "Format d'import paramétrable",
        Kind = SageParamKind.FilePath,
        Required = true,
        FileFilter = "Formats d'import Sage (*.ema)|*.ema|Tous les fichiers (*.*)|*.*",
        Hint = "Modèle d'importation paramétrable (.ema) défini dans Sage."
    };

    /// <summary>
    /// Builds a Boolean parameter. When enabledBy or implies is null it is replaced by an empty
    /// array, so those properties are never null, and requiresOption defaults to
    /// SageCompanyOption.None. In cial.reajustcumuls, the strings passed to enabledBy and implies
    /// are the Name values of other parameters in the same entry. For example, MvtTransfert implies
    /// RecalQuantite, RecalCMUP, RecalFifo and RecalSerie, and CtreMarque is the only flag that
    /// also requires a company option. Renaming a flag therefore means updating every list that
    /// names it.
    /// </summary>
    private static SageBatchParam Flag(string name, string label,
        string[]? enabledBy = null, string[]? implies = null, string? hint = null,
        SageCompanyOption requiresOption = SageCompanyOption.None) => new()
        {
            Name = name,
            Label = label,
            Kind = SageParamKind.Boolean,
            Hint = hint,
            EnabledBy = enabledBy ?? [],
            Implies = implies ?? [],
            RequiresCompanyOption = requiresOption
        };

    /// <summary>
    /// Scans Catalog in order and compares keys ordinally, ignoring case, so Find("CPTA.LETTRAGE")
    /// returns the cpta.lettrage entry. If nothing matches it returns null, which
    /// SageBatchRunner.RunAsync turns into an "unknown processing type" result without starting any
    /// process. If two keys differed only by case, the first one in the catalog would always win.
    /// </summary>
    public static SageBatchDefinition? Find(string key) =>
        Catalog.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a deferred Where query that is evaluated on each enumeration. It yields entries in
    /// catalog order, for example the five Comptabilité entries for SageApp.Comptabilite.
    /// </summary>
    public static IEnumerable<SageBatchDefinition> ForApp(SageApp app) =>
        Catalog.Where(d => d.App == app);

    /// <summary>
    /// Built once during type initialization, after the protocol arrays declared above it. Keys are
    /// what identify an entry, not commands: ImportParam and IncorporeExtrait each appear three
    /// times and IncorporeMCF twice, under different apps. If a key is renamed, Find returns null
    /// for any batch that still carries the old DefinitionKey, and the runner reports that batch as
    /// an unknown type.
    /// </summary>
    public static readonly IReadOnlyList<SageBatchDefinition> Catalog =
    [
        // ---- Comptabilité ------------------------------------------------------------------
        new()
        {
            // The key's prefix (cpta, cial, tres, mdp) matches the App of each entry in this
            // catalog. Nothing in the code derives App from the key, so the two must be kept
            // consistent by hand.
            Key = "cpta.importparam",
            App = SageApp.Comptabilite,
            Label = "Importer un fichier au format paramétrable",
            Description = "Importe un fichier de données en utilisant un modèle d'importation " +
                          "paramétrable (.ema). Sert aussi bien aux écritures qu'aux extraits " +
                          "bancaires non CFONB.",
            Command = "ImportParam",
            Parameters = [FichierAImporter(), FormatDImport()]
        },
        new()
        {
            Key = "cpta.importsage",
            App = SageApp.Comptabilite,
            Label = "Importer un fichier au format Sage 30 / 100",
            Description = "Importe un fichier respectant le format d'échange standard Sage, " +
                          "sans modèle paramétrable.",
            Command = "ImportSage",
            Parameters = [FichierAImporter()]
        },
        new()
        {
            Key = "cpta.lettrage",
            App = SageApp.Comptabilite,
            Label = "Lettrage automatique",
            Description = "Lance le lettrage automatique avec les paramètres par défaut de la " +
                          "Comptabilité. S'enchaîne bien après un import.",
            Command = "Lettrage"
        },
        new()
        {
            Key = "cpta.incorporeextrait",
            App = SageApp.Comptabilite,
            Label = "Incorporer les extraits bancaires",
            Description = "Intègre les extraits de compte, avec Direct ou sans protocole.",
            Command = "IncorporeExtrait",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleSansSfb), Session()]
        },
        new()
        {
            Key = "cpta.incorporeextraitparam",
            App = SageApp.Comptabilite,
            Label = "Incorporer les extraits bancaires non CFONB",
            Description = "Incorpore les extraits non CFONB du sous-répertoire « Reçus » de la " +
                          "communication bancaire, avec le format paramétrable défini sur la " +
                          "banque et le nom de fichier défini sur chaque compte bancaire.",
            Command = "IncorporeExtraitParam",
            AllowsAll = true
        },

        // ---- Gestion commerciale -----------------------------------------------------------
        new()
        {
            Key = "cial.majcomptaauto",
            App = SageApp.GestionCommerciale,
            Label = "Comptabiliser (mise à jour comptable automatique)",
            Description = "Transfère les pièces commerciales en comptabilité sans interface. " +
                          "Tout paramètre laissé vide prend sa valeur par défaut ; le code journal " +
                          "est celui proposé par défaut pour chaque souche.",
            Command = "MajComptaAuto",
            CaseSensitive = true,
            Parameters =
            [
                new SageBatchParam
                {
                    // Tokens are the strings "0" to "5", and the default "0" selects "Factures des
                    // ventes". Souche and CatCompta in this entry set LookupFollowsTransfert. The
                    // hints of the period, piece and souche parameters say they are ignored when
                    // the token is "2" or "3" (the règlements).
                    Name = "Transfert",
                    Label = "Nature du transfert",
                    Kind = SageParamKind.Enum,
                    DefaultValue = "0",
                    Choices =
                    [
                        new("Factures des ventes", "0"),
                        new("Factures des achats", "1"),
                        new("Règlements des ventes", "2"),
                        new("Règlements des achats", "3"),
                        new("Engagements des ventes", "4"),
                        new("Engagements des achats", "5")
                    ]
                },
                new SageBatchParam
                {
                    Name = "PeriodeDeb",
                    Label = "Période du",
                    Kind = SageParamKind.Date,
                    Hint = "Ignoré pour les règlements (natures « Règlements des ventes / des achats »)."
                },
                new SageBatchParam
                {
                    Name = "PeriodeFin",
                    Label = "Période au",
                    Kind = SageParamKind.Date,
                    Hint = "Ignoré pour les règlements."
                },
                new SageBatchParam
                {
                    Name = "Souche",
                    Label = "Souche",
                    Kind = SageParamKind.Text,
                    Lookup = SageLookupSource.SouchesVente,
                    LookupFollowsTransfert = true,
                    Hint = "Vide = toutes. Ignoré pour les règlements."
                },
                new SageBatchParam
                {
                    Name = "PieceDeb",
                    Label = "N° de pièce début",
                    Kind = SageParamKind.Text,
                    Hint = "Ignoré pour les règlements."
                },
                new SageBatchParam
                {
                    Name = "PieceFin",
                    Label = "N° de pièce fin",
                    Kind = SageParamKind.Text,
                    Hint = "Ignoré pour les règlements."
                },
                new SageBatchParam
                {
                    Name = "EtatPiece",
                    Label = "État des pièces",
                    Kind = SageParamKind.Enum,
                    DefaultValue = "0",
                    Choices =
                    [
                        new("Non comptabilisées", "0"),
                        new("Comptabilisées", "1")
                    ]
                },
                new SageBatchParam
                {
                    Name = "CatCompta",
                    Label = "Catégorie comptable",
                    Kind = SageParamKind.Text,
                    Lookup = SageLookupSource.CategoriesComptablesVente,
                    LookupFollowsTransfert = true,
                    Hint = "Vide = toutes."
                },
                new SageBatchParam
                {
                    Name = "Devise",
                    Label = "Devise",
                    Kind = SageParamKind.Text,
                    Lookup = SageLookupSource.Devises,
                    Hint = "Vide = devise de la société."
                }
            ]
        },
        new()
        {
            Key = "cial.reajustcumuls",
            App = SageApp.GestionCommerciale,
            Label = "Réajuster les cumuls",
            Description = "Recalcule les cumuls et valorisations articles selon les options " +
                          "cochées. Traitement lourd : à planifier hors exploitation.",
            Command = "ReajustCumuls",
            Method = "",
            RequiresAtLeastOneOption = true,
            Parameters =
            [
                Flag("RecalQuantite", "Recalculer les cumuls en quantité"),
                Flag("RecalCMUP", "Recalculer les cumuls des articles au CMUP",
                     implies: ["RecalQuantite"]),
                Flag("RecalFifo", "Recalculer les cumuls des articles au FIFO / LIFO",
                     enabledBy: ["RecalCMUP"]),
                Flag("RecalSerie", "Recalculer les cumuls des articles en série / lot",
                     enabledBy: ["RecalCMUP"]),
                Flag("BonsRetour", "Mettre à jour les bons de retour de vente",
                     enabledBy: ["RecalCMUP"]),
                Flag("MvtTransfert", "Mettre à jour les lignes d'entrée des mouvements de transfert",
                     implies: ["RecalQuantite", "RecalCMUP", "RecalFifo", "RecalSerie"]),
                Flag("CtreMarque", "Mettre à jour le prix de revient des lignes de vente en contremarque",
                     enabledBy: ["RecalCMUP"],
                     hint: "Nécessite le CMUP et l'option « Reporter le prix de revient sur les documents liés » dans les paramètres de la société.",
                     requiresOption: SageCompanyOption.ReportPrixRevient),
                Flag("PrixAchat", "Mettre à jour le prix de revient des lignes d'achat"),
                Flag("MontantHT", "Recalculer les montants HT et TTC des lignes"),
                Flag("ReajustCompact", "Réajuster les documents compactés"),
                Flag("LiensEntete", "Vérifier les liens entre en-têtes et lignes de document"),
                Flag("ArticleMouvementes", "Réajuster uniquement les articles mouvementés",
                     enabledBy: ["RecalCMUP"]),

                new SageBatchParam
                {
                    Name = "ArticleDeb", Label = "Article de",
                    Kind = SageParamKind.Text, Lookup = SageLookupSource.Articles,
                    EnabledBy = ["RecalQuantite"],
                    Hint = "Vide = depuis le premier. Tapez les premiers caractères pour filtrer."
                },
                new SageBatchParam
                {
                    Name = "ArticleFin", Label = "Article à",
                    Kind = SageParamKind.Text, Lookup = SageLookupSource.Articles,
                    EnabledBy = ["RecalQuantite"],
                    Hint = "Vide = jusqu'au dernier. Tapez les premiers caractères pour filtrer."
                },
                new SageBatchParam
                {
                    Name = "DateDeb", Label = "Date de",
                    Kind = SageParamKind.Date, EnabledBy = ["MontantHT"],
                    Hint = "Associée au recalcul des montants HT / TTC."
                },
                new SageBatchParam
                {
                    Name = "DateFin", Label = "Date à",
                    Kind = SageParamKind.Date, EnabledBy = ["MontantHT"],
                    Hint = "Associée au recalcul des montants HT / TTC."
                },
                new SageBatchParam
                {
                    Name = "Ecart", Label = "Écart",
                    Kind = SageParamKind.Decimal, EnabledBy = ["ReajustCompact"],
                    Hint = "Montant associé à « Réajuster les documents compactés »."
                }
            ]
        },
        new()
        {
            Key = "cial.picking",
            App = SageApp.GestionCommerciale,
            Label = "Préparation des livraisons (picking)",
            Description = "Exécute la fonction de picking : visualisation des commandes à " +
                          "préparer.",
            Command = "Picking"
        },

        // ---- Trésorerie --------------------------------------------------------------------
        new()
        {
            Key = "tres.importparam",
            App = SageApp.Tresorerie,
            Label = "Importer un fichier au format paramétrable",
            Description = "Importe un fichier avec un modèle paramétrable (.ema). Couvre aussi " +
                          "l'import paramétrable des extraits de comptes non CFONB.",
            Command = "ImportParam",
            Parameters = [FichierAImporter(), FormatDImport()]
        },
        new()
        {
            Key = "tres.incorporeextrait",
            App = SageApp.Tresorerie,
            Label = "Incorporer les extraits bancaires",
            Description = "Intègre les extraits de compte selon la session paramétrée.",
            Command = "IncorporeExtrait",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "tres.incorporemcf",
            App = SageApp.Tresorerie,
            Label = "Incorporer les MCF",
            Description = "Intègre les mouvements de compte de facturation selon la session " +
                          "paramétrée.",
            Command = "IncorporeMCF",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },

        // ---- Moyens de paiement ------------------------------------------------------------
        new()
        {
            Key = "mdp.incorporereleves",
            App = SageApp.MoyensPaiement,
            Label = "Incorporer tout type de fichier relevé",
            Description = "Incorpore l'ensemble des fichiers bancaires reçus : extraits, relevés " +
                          "de LCR à payer, MCF, relevés d'opérations XML camt.054…",
            Command = "IncorporeReleves",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.incorporeextrait",
            App = SageApp.MoyensPaiement,
            Label = "Incorporer les extraits bancaires",
            Description = "Récupère les extraits selon la session paramétrée.",
            Command = "IncorporeExtrait",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.incorporelcr",
            App = SageApp.MoyensPaiement,
            Label = "Incorporer les relevés de LCR à payer",
            Command = "IncorporeLCR",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.incorporemcf",
            App = SageApp.MoyensPaiement,
            Label = "Incorporer les relevés MCF",
            Command = "IncorporeMCF",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.incorporecamt54",
            App = SageApp.MoyensPaiement,
            Label = "Incorporer les relevés camt.054",
            Command = "IncorporeCamt54",
            AllowsAll = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.editefichiersbancaires",
            App = SageApp.MoyensPaiement,
            Label = "Éditer les fichiers bancaires reçus",
            Description = "Édite les fichiers présents dans le répertoire Communication\\Reçus. " +
                          "Avec « ne pas afficher la fenêtre d'impression », l'édition part sur " +
                          "l'imprimante par défaut de l'application.",
            Command = "EditeFichiersBancaires",
            AllowsAll = true,
            AllowsNoPrompt = true,
            Parameters = [Protocole(ProtocoleAvecSfb), Session()]
        },
        new()
        {
            Key = "mdp.importparam",
            App = SageApp.MoyensPaiement,
            Label = "Importer un fichier au format paramétrable",
            Command = "ImportParam",
            Parameters = [FichierAImporter(), FormatDImport()]
        }
    ];
}
