/*
 * Serves the F1 help text: each topic, a title plus a body of paragraphs and "- " bullets, sits in
 * a static dictionary whose keys ignore case. Get returns the topic for a key, or the "accueil"
 * topic when the key is null or unknown, so callers always get a topic back. A static outline
 * groups the keys into named sections, and Entries flattens it into HelpEntry records in display
 * order, looking up each body through the dictionary. Static initializers run in textual order, so
 * Topics must stay declared above Outline and Entries. An outline key missing from Topics makes
 * type initialization throw.
 */
using System.Collections.Generic;
using System.Linq;

namespace BOSS.App.Help;

/// <summary>
/// Aide contextuelle (F1) : une section par fonction de BOSS, rédigée pour
/// l'utilisateur final. Une en-tête (titre) + paragraphes et puces (« - »).
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// Get reads this entry with the plain indexer rather than TryGetValue, so "accueil" must stay
    /// in Topics, or every null or unknown key will throw KeyNotFoundException. Because the
    /// dictionary uses OrdinalIgnoreCase, Get("Sauvegardes") finds "sauvegardes", while
    /// Get("inconnu") or Get(null) falls back to the "accueil" topic.
    /// </summary>
    public const string DefaultKey = "accueil";

    /// <summary>Aide d'une fonction ; repli sur l'accueil si la clé est inconnue.</summary>
    public static HelpTopic Get(string key)
        => key is not null && Topics.TryGetValue(key, out var topic) ? topic : Topics[DefaultKey];

    /// <summary>Contenu complet, indexé par clé (également utilisé par la table des matières).</summary>
    private static readonly IReadOnlyDictionary<string, HelpTopic> Topics = new Dictionary<string, HelpTopic>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["accueil"] = new("Accueil — BOSS", """
            BOSS (Boîte à Outils Sage Services) regroupe les opérations d'administration des bases Sage hébergées sur SQL Server.

            - Renseignez d'abord le serveur SQL dans Fichier ▸ Paramètres.
            - Choisissez une base dans le sélecteur en haut de la fenêtre (tapez quelques lettres pour filtrer) : son type est détecté automatiquement.
            - Le menu « Sage 100 » n'apparaît que pour une base Sage 100 ou archive. Les menus « Administrateur » et « Sage 100 » ne montrent que les fonctionnalités incluses dans votre licence.
            - Le bouton « ? » de chaque écran, ou la touche F1, affiche l'aide de la fonction en cours.
            """),

        ["parametres"] = new("Paramètres de connexion", """
            Cet écran permet de configurer la connexion au serveur SQL.

            - Les instances SQL locales sont détectées automatiquement. Le bouton Réseau cherche aussi les serveurs du réseau (plus lent), Rafraîchir relit le local ; vous pouvez aussi saisir le nom manuellement.
            - Choisissez l'authentification Windows (recommandée) ou SQL Server. Le mot de passe est chiffré (DPAPI) sur le poste, jamais stocké en clair.
            - Pour une base mutualisée Sage SPC, cochez l'option et indiquez la base SPC. Sur un bureau à distance SPC, BOSS reconnaît la plateforme et propose « Reprendre la configuration du site » : le serveur et la base Azure sont alors lus dans le registre du site, et l'authentification SQL est sélectionnée. À la toute première configuration, ces valeurs sont reprises automatiquement ; une configuration déjà saisie n'est jamais écrasée. Le login et le mot de passe SQL restent à saisir : BOSS ne lit pas les identifiants stockés par Sage.
            """),

        ["sauvegardes"] = new("Sauvegardes", """
            Cet écran permet de sauvegarder une ou plusieurs bases du serveur. Vous avez la possibilité de cocher les bases à sauvegarder (les filtres par type aident à les sélectionner) et d'indiquer le dossier de destination.

            - Options : compression SQL native (hors édition Express) ou compression 7z, réduction du journal ou de l'ensemble de la base avant sauvegarde, détachement de la base après.
            - Préparation de la base (cases cochées par défaut) : « Désactiver la fermeture auto » désactive AUTO_CLOSE si la fermeture automatique est active ; « Corriger les noms logiques » renomme les fichiers logiques en « base » / « base_log » s'ils diffèrent du nom de la base.
            - « Propriétaire → sa » (décochée par défaut) passe le propriétaire de la base à « sa » s'il est différent (le propriétaire actuel est visible dans la liste et dans la bulle de survol).
            - « Réduire la base avant » exécute un SHRINKDATABASE complet : utile avant archivage, mais l'opération peut être longue sur une grosse base.
            - Une barre de progression suit l'avancement réel de chaque base et l'avancement global.
            """),

        ["restaurations"] = new("Restaurations", """
            Cet écran permet de restaurer des bases à partir de fichiers de sauvegarde (.bak ou .7z). Vous avez la possibilité d'indiquer le dossier des sauvegardes puis de les lister (les archives .7z sont décompressées automatiquement), et de choisir les dossiers cibles ou de cocher « chemins identiques ».

            - Vous avez la possibilité de cocher les sauvegardes à restaurer une par une ; les boutons « Tout » et « Aucun » cochent ou décochent la liste entière en une fois.
            - Spécifique Sage 100 : réassociation de l'utilisateur applicatif, mise à jour des liens fichiers et génération des fichiers .gcm/.mae/.imo/.mdp si nécessaire.
            """),

        ["creerfichierssage"] = new("Maintenance des bases", """
            Cet écran regroupe, sur plusieurs bases à la fois, le renommage, les opérations de maintenance (fermeture auto, propriétaire, noms logiques, réduction du journal ou de la base, réindexation, détachement) et la création des fichiers de liaison Sage (.gcm pour la Gestion commerciale, .mae pour la Comptabilité, .imo pour les Immobilisations, .mdp pour la Trésorerie). Il liste toutes les bases du serveur, avec leurs propriétés (type, fermeture auto, propriétaire, noms logiques, mode du journal).

            - Vous avez la possibilité de cocher les bases voulues (les boutons Tout / Aucun / par type aident à les sélectionner en masse).
            - La colonne « Renommer la base » est vide par défaut : laissez-la vide pour conserver le nom actuel. Si vous y saisissez un nom, la base est d'abord renommée (mêmes étapes que le renommage de la restauration : renommage du catalogue, alignement des noms logiques et du répertoire FILESTREAM, mise à jour des liens fichiers cbSysLink) avant les autres opérations. Le renommage bascule momentanément la base en mono-utilisateur (les sessions sont déconnectées) ; une confirmation récapitule les renommages avant exécution.
            - Les cases à cocher (fermeture auto, noms logiques, propriétaire, réindexation, réduction du journal/de la base, détachement) s'appliquent à chaque base cochée dans la grille, indépendamment de la création de fichiers.
            - La réindexation est sélective : BOSS mesure d'abord la fragmentation des index, puis ne traite que ceux qui en ont besoin — réorganisation entre 5 et 30 % de fragmentation, reconstruction au-delà, et les index de moins de 8 Mo sont ignorés (sur si peu de pages la reconstruction n'apporte rien). Le facteur de remplissage de chaque index n'est jamais modifié. La ligne d'état indique l'index en cours ; l'échec sur un index n'interrompt pas les suivants et le bilan récapitule ce qui a été traité.
            - « Facteur de remplissage au défaut » répare les bases réindexées par les versions précédentes de BOSS, qui imposaient un remplissage à 80 % à tous les index : 20 % de chaque page d'index restait vide, ce qui grossit les index et augmente les lectures disque. L'option reconstruit les index concernés pour revenir au remplissage complet des bases Sage neuves. C'est une opération ponctuelle et longue (elle reconstruit tous les index écartés du défaut) : une fois passée, elle n'est plus nécessaire, la réindexation ne recréant plus l'écart. Elle s'exécute avant la réindexation, qui trouve alors ces index déjà défragmentés.
            - « Renommer les fichiers .mdf/.ldf » aligne les noms des fichiers physiques sur le nom de la base (par exemple BIJOU.mdf et BIJOU_log.ldf). C'est utile après un renommage ou une restauration sous un autre nom, mais purement cosmétique : ni SQL Server ni Sage ne se réfèrent au nom des fichiers. Cette option est la seule de cet écran qui INTERROMPE le service : SQL Server garde ses fichiers verrouillés tant que la base est en ligne, elle est donc passée hors ligne le temps du déplacement et les utilisateurs connectés sont déconnectés. Elle exige en outre que BOSS soit lancé sur le serveur SQL lui-même et « en tant qu'administrateur », car SQL Server réserve l'accès à ses fichiers de données à son compte de service ; à défaut, l'opération est refusée avant toute mise hors ligne, sans interrompre le service. En cas d'incident pendant le déplacement, les fichiers déjà déplacés sont remis en place et la base est systématiquement remise en ligne. Les conteneurs FILESTREAM ne sont pas déplacés.
            - Le dossier des fichiers Sage est facultatif : indiquez-le uniquement si vous voulez (re)créer les fichiers .gcm/.mae/.imo/.mdp — sans dossier, seuls le renommage et/ou la maintenance cochée sont appliqués. Un fichier existant portant le même nom est écrasé ; le dossier est proposé à la création s'il n'existe pas encore. Seules les bases Sage 100 et Archive 100 cochées sont traitées pour cette création (les autres types sont ignorés, sans erreur).
            """),

        ["planification"] = new("Planification des sauvegardes", """
            Cet écran permet de définir des plans de sauvegarde enregistrés, exécutables automatiquement. Vous avez la possibilité de choisir les types de bases, les traitements (compression, réduction, réindexation) et la rétention, puis d'ajouter la ligne au plan et d'enregistrer.

            - La zone « Bases à ignorer » exclut du plan les bases nommées, même si leur type est coché : saisissez leurs noms séparés par un point-virgule (par exemple BASE1;BASE2). La casse est indifférente et les espaces autour du point-virgule sont ignorés.
            - « Lancer maintenant » exécute le plan sélectionné immédiatement ; « Enregistrer » sauvegarde les plans.
            - « Planifier » crée une tâche Windows quotidienne (à l'heure indiquée) nommée « BOSS - <nom du plan> ». BOSS demande le compte et le mot de passe sous lesquels la tâche s'exécutera (même session fermée) ; ces identifiants sont transmis à Windows mais ne sont pas conservés par BOSS.
            - La colonne « Planifié à » indique l'heure de la tâche existante de chaque plan, ou un tiret si le plan n'est pas planifié. Elle n'est renseignée qu'après création réussie de la tâche : saisir une heure sans cliquer sur « Planifier » ne la modifie pas. Sélectionner un plan déjà planifié réaffiche son heure dans la zone de saisie.
            - « Déplanifier » supprime cette tâche et vide la colonne « Planifié à ».
            - Cette indication est enregistrée dans le fichier plans.json, à côté de l'exécutable : elle permet de savoir ce qui est planifié sur un serveur sans ouvrir le Planificateur Windows. Une tâche supprimée directement depuis le Planificateur (hors BOSS) n'est en revanche pas détectée : l'heure resterait affichée à tort.
            - Pour créer la tâche à la main dans le Planificateur Windows : programme/action = le chemin complet de BOSS.App.exe ; arguments = -plan:"<nom du plan>" (par exemple -plan:"Plan 1"). L'exécution de tous les plans à la fois utilise l'argument -sauvegarde.
            - Commande équivalente en invite de commandes administrateur :
              schtasks /Create /TN "BOSS - <nom>" /TR "\"C:\chemin\vers\BOSS.App.exe\" -plan:\"<nom>\"" /SC DAILY /ST 22:00 /RU "DOMAINE\compte" /RP "<mot de passe>" /F
            """),

        ["tachessage"] = new("Tâches Sage", """
            Cet écran permet de faire exécuter un traitement Sage 100 sans interface — comptabilisation, imports, incorporation de relevés bancaires — et de le planifier. Vous avez la possibilité de choisir l'application Sage puis le traitement dans une liste en langage métier : il n'est pas nécessaire de connaître les commandes des programmes externes Sage, BOSS construit la ligne de commande et gère les règles d'écriture (guillemets, apostrophes, formats de date, respect de la casse).

            - Créez une tâche, choisissez la base, l'application et le traitement, puis renseignez les paramètres proposés. Un champ laissé vide prend la valeur par défaut de Sage.
            - Les tâches sont enregistrées automatiquement, à chaque modification, dans le fichier sagebatchs.json placé à côté de BOSS.App.exe : il n'y a donc aucun bouton d'enregistrement, et rien à penser à faire avant de fermer. Vous retrouvez vos tâches à la prochaine ouverture pour régénérer un script sans tout resaisir, et la publication d'une nouvelle version de BOSS conserve ce fichier. La mention « Enregistrement automatique », en haut de l'écran, rappelle l'emplacement exact au survol.
            - Les chemins des raccourcis .gcm / .mae ne sont pas mémorisés : seuls la base et le dossier des raccourcis le sont, et les fichiers sont retrouvés à chaque génération. Un raccourci déplacé ou régénéré entre-temps est donc pris en compte sans rien rééditer.
            - Vous n'avez aucun chemin de fichier .gcm ou .mae à saisir : il suffit d'indiquer le dossier des raccourcis Sage, et BOSS y retrouve seul les raccourcis de la base choisie pour les ajouter à la commande. Le dossier est exploré y compris dans ses sous-dossiers, et un raccourci est rattaché à une base lorsque son nom, sans extension, est celui de la base (la casse est ignorée). Les raccourcis retenus sont affichés, afin que vous puissiez vérifier sur quoi le traitement va porter.
            - Les applications autres que la Comptabilité ont besoin, en plus de leur propre raccourci, du fichier comptable .mae de la même base : il est ajouté automatiquement lui aussi.
            - Le dossier des raccourcis est enregistré dans la tâche elle-même, et non dans vos réglages personnels : une tâche planifiée peut s'exécuter sous un autre compte Windows, qui n'aurait pas accès à ces réglages.
            - Si un raccourci manque, vous avez la possibilité de le générer depuis Administrateur ▸ Maintenance des bases, en indiquant un dossier des fichiers Sage.
            - « Détecter » retrouve l'exécutable Sage dans le registre du poste. S'il est introuvable, c'est que le client Sage 100 n'est pas installé ici : la tâche devra être planifiée sur une machine qui en dispose.
            - Les options à cocher des traitements ne sont transmises que lorsqu'elles sont actives ; décochées, Sage applique sa valeur par défaut.
            - Souche, catégorie comptable, devise et référence article sont proposées en liste, lue dans la base choisie. Les listes restent modifiables : vous avez la possibilité de saisir une valeur absente de la liste. Pour la comptabilisation, la souche et la catégorie comptable suivent la nature du transfert — les valeurs de vente et d'achat sont distinctes dans Sage. La liste des articles est plafonnée : saisissez les premiers caractères de la référence pour l'affiner.
            - Les fourchettes de numéros de pièce restent en saisie libre : ce sont des données de mouvement, pas un référentiel.
            - Par défaut aucun mot de passe n'est transmis : Sage relit celui du coffre-fort Windows si l'option « Mémoriser le mot de passe » a été cochée dans sa fenêtre de connexion, sous le compte qui exécutera la tâche. Vous avez la possibilité d'ajouter le mot de passe à la commande, mais il apparaîtra alors en clair dans la commande et dans un éventuel fichier .cmd.
            - La zone « Commande générée » montre en permanence la commande exacte qui sera exécutée. Les points bloquants (fichier introuvable, paramètre obligatoire manquant) sont signalés en dessous et empêchent le test et la planification.
            - « Copier » place la commande dans le presse-papiers, « Exporter .cmd » écrit un script exécutable tel quel, « Tester maintenant » lance réellement le traitement dans Sage et rend compte du code de sortie.
            - Ces traitements ne sont PAS planifiables et l'écran ne le propose donc pas. En dehors de l'offre hébergée SPC, une commande Sage ouvre réellement l'application : elle exige une session Windows ouverte. Une tâche planifiée « même si l'utilisateur n'est pas connecté » s'exécuterait sans bureau interactif et échouerait, ou resterait bloquée indéfiniment. Vous avez la possibilité de lancer le traitement vous-même, depuis cet écran ou en exécutant le script .cmd exporté dans votre session.
            - L'option « Masquer les messages d'alerte » reste recommandée : sans elle, une boîte de dialogue Sage attend une réponse et le traitement ne se termine pas.
            - Attention, elle ne suffit pas à tout : en mode sans interface, certaines erreurs Sage s'affichent dans une fenêtre que vous ne voyez pas, et le traitement attend indéfiniment un clic impossible. C'est le symptôme à reconnaître — aucun message, aucune progression, l'écran reste occupé. Le bouton « Arrêter » interrompt alors le processus ; une session Sage peut rester ouverte sur la base, à vérifier avant de relancer. Pour diagnostiquer, relancez la commande exportée en .cmd depuis une session interactive : la fenêtre masquée redevient visible et vous lisez enfin le message.
            - Si vous automatisez malgré tout depuis un ordonnanceur qui travaille dans une session ouverte, l'argument -batchsage:"<nom de la tâche>" de BOSS.App.exe rejoue une tâche enregistrée ; le résultat est journalisé dans sagebatchs.log, à côté de l'exécutable, et le code de sortie reflète la réussite.
            - Cet écran n'est pas proposé sur un site hébergé Sage 100 SPC. Des essais menés sur un site réel ont montré qu'un exécutable Sage lancé directement depuis un bureau à distance SPC n'obtient pas ses options de licence — Sage répond « Aucune option n'est disponible » — et que reproduire à l'identique les arguments transmis par le portail ne change rien : le contexte provient du programme lanceur du portail, pas de la ligne de commande. Aucune commande générée ici ne serait donc exécutable sur un tel site. Le sujet est à traiter avec Sage, pas dans BOSS.
            - Le détail des traitements et de leurs paramètres reste celui de la documentation Sage « Sage 100 Programmes externes ».
            """),

        ["renommer"] = new("Renommer (articles, tiers, comptes…)", """
            Cet écran permet de renommer en masse des codes Sage (articles, tiers, comptes généraux, taxes ou journaux selon le menu choisi), en répercutant le changement dans toutes les tables liées. Vous avez la possibilité d'ajouter les codes un à un, ou d'importer un fichier CSV (séparateur point-virgule) avec une colonne ancien et une colonne nouveau.

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - Cochez « Autoriser la fusion » pour fusionner un code dans un code déjà existant.
            - Le traitement est ensembliste (une seule mise à jour par colonne) : les listes de milliers d'éléments passent de plusieurs minutes à quelques secondes.
            - Effectuez une sauvegarde avant un renommage massif.
            """),

        ["sommeil"] = new("Mise en sommeil / réveil", """
            Cet écran permet de mettre en sommeil (ou de réveiller) des articles, tiers, comptes ou journaux. Vous avez la possibilité d'ajouter les références une à une ou d'importer un fichier CSV (séparateur point-virgule).

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - Mettre en sommeil marque les éléments comme sommeillés ; Réveiller fait l'opération inverse.
            - La mise à jour est appliquée en une seule passe sur toute la liste.
            """),

        ["renommeranalytique"] = new("Renommer des sections analytiques", """
            Cet écran permet de renommer le code des sections analytiques. Une section n'étant unique QUE par plan, choisissez d'abord le plan analytique, puis ajoutez les sections une à une ou importez un fichier CSV (séparateur point-virgule) avec une colonne ancien et une colonne nouveau.

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - Le nouveau code est répercuté dans toutes les tables liées au plan choisi (sections, écritures, documents, immobilisations…), selon le paramétrage analytique de chaque application.
            - Cochez « Autoriser la fusion » pour fusionner une section dans une autre déjà existante du plan.
            - Effectuez une sauvegarde avant un renommage massif.
            """),

        ["sommeilanalytique"] = new("Mettre en sommeil des sections analytiques", """
            Cet écran permet de mettre en sommeil (ou de réveiller) des sections analytiques. Choisissez d'abord le plan analytique, puis ajoutez les sections une à une ou importez un fichier CSV (séparateur point-virgule).

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - L'opération n'agit que sur les sections du plan sélectionné (le même code peut exister dans d'autres plans).
            """),

        ["reaffectation"] = new("Réaffectation comptable", """
            Cet écran permet de réaffecter les écritures d'un compte général vers un autre sur une période donnée. Vous avez la possibilité d'indiquer les couples ancien/nouveau compte (les deux doivent exister) un à un ou par CSV (séparateur point-virgule), et de définir la période.

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - Seules les écritures comprises dans la période de dates indiquée sont réaffectées.
            """),

        ["cloture"] = new("Clôture des écritures comptables", """
            Cet écran permet de clôturer ou déclôturer les écritures comptables d'un exercice, pour tous les journaux ou une sélection. Vous avez la possibilité de choisir un exercice (liste chargée depuis le dossier Sage) et un ou plusieurs journaux (aucune sélection = tous les journaux de l'exercice).

            - La clôture verrouille les écritures de la période (elles ne sont plus modifiables dans Sage) et marque l'exercice comme archivé.
            - La déclôture déverrouille les écritures et démarque l'exercice — action sensible, normalement réservée au support.
            - Les deux actions demandent une confirmation explicite avant d'être exécutées : sauvegardez avant de continuer.
            """),

        ["modelereglement"] = new("Modèles de règlement", """
            Cet écran permet d'affecter un modèle de règlement à des tiers et de mettre à jour leurs conditions de règlement. Vous avez la possibilité d'importer un fichier CSV (séparateur point-virgule : Tiers ; Modèle) ou de saisir les lignes.

            - Le fichier CSV doit comporter une ligne d'en-tête : la première ligne est ignorée, les données commencent à la deuxième ligne.
            - Pour chaque tiers, les conditions du modèle indiqué sont appliquées.
            """),

        ["editeurrequetes"] = new("Éditeur de requêtes", """
            Cet écran permet d'exécuter des requêtes SQL libres sur la base sélectionnée, dans un éditeur à coloration syntaxique et complétion automatique. Vous avez la possibilité de taper une requête et de laisser la liste de complétion vous proposer tables, colonnes et mots-clés au fil de la frappe.

            - La complétion d'une table ajoute automatiquement le schéma de la base (par exemple « dbo.F_ARTICLE »), utile notamment en mode SPC. Après « alias. » ou « table. », ce sont les colonnes correspondantes qui sont proposées.
            - Les colonnes des tables déjà citées dans la requête (FROM, JOIN, UPDATE, INTO) sont proposées en priorité, sans qualifieur : après « FROM dbo.F_ARTICLE », taper « AR_ » propose AR_Ref, AR_Design… La bulle d'aide indique la ou les tables d'origine de chaque colonne.
            - Entrée ou Tabulation valide la proposition sélectionnée ; Échap ferme la liste.
            - À l'exécution, l'affichage s'adapte à la requête : si elle renvoie un jeu de résultats (SELECT, WITH… SELECT…), le résultat s'affiche dans la grille et peut s'exporter en TXT (tabulation) ou CSV (point-virgule) ; sinon le nombre de lignes affectées est indiqué.
            - Les colonnes binaires (rowversion, hash, liens « cb… ») sont affichées en hexadécimal plutôt que masquées.
            - Le bouton « Préfixer les tables » ajoute le schéma devant chaque table non qualifiée (la complétion le fait déjà pour les tables choisies dans la liste). Un double-clic sur le schéma affiché en haut de la fenêtre insère « schéma. » au curseur.
            - Les instructions de modification (UPDATE, DELETE…) agissent directement sur la base : sauvegardez avant toute opération sensible.
            """),

        ["recherche"] = new("Recherche d'une valeur", """
            Cet écran permet de rechercher une valeur dans toutes les colonnes texte, date et numériques de la base. Vous avez la possibilité de saisir la valeur recherchée ; le caractère % sert de joker (recherche LIKE).

            - Le résultat liste les tables et colonnes qui contiennent la valeur.
            """),

        ["gestionutilisateurs"] = new("Gestion des utilisateurs Sage", """
            Cet écran permet de consulter les utilisateurs des applications Sage et de réinitialiser le mot de passe administrateur. Vous avez la possibilité de cocher les applications à afficher (Gestion commerciale, Comptabilité, Trésorerie, Immobilisations) ; le compteur indique les utilisateurs actifs / total.

            - La liste affiche, par application : utilisateur, description, e-mail, dernière connexion, état (désactivé) et profil (Administrateur / Utilisateur / Invité). Les administrateurs sont mis en évidence. Affichage en lecture seule.
            - Réinitialiser remet le mot de passe de l'utilisateur <Administrateur> à une valeur connue, pour tous les modules Sage de la base.
            """),

        ["deconnecter"] = new("Déconnexion des utilisateurs", """
            Cet écran permet de déconnecter les utilisateurs connectés aux bases Sage. Vous avez la possibilité de lister les sessions (base courante ou toutes les bases), de déconnecter les sessions fantômes, ou de forcer la déconnexion des sessions sélectionnées.

            - Prévenez les utilisateurs : une déconnexion forcée pendant une saisie peut générer des anomalies dans Sage.
            """),

        ["migrerraccourcis"] = new("Migration des raccourcis Sage", """
            Cet écran permet de mettre à jour le nom du serveur SQL dans les fichiers raccourcis Sage (.gcm, .mae, .imo, .mdp, .arc, .prh). Vous avez la possibilité de choisir le dossier (et éventuellement les sous-dossiers), d'indiquer le nouveau nom de serveur, puis de sélectionner les fichiers à modifier.
            """),

        ["verrous"] = new("Gestion des verrous Sage 100", """
            Cet écran permet de gérer les sessions Sage 100 et de lever les verrous applicatifs. Vous avez la possibilité de lister les sessions connectées (avec leur état, vivante ou orpheline), de purger les verrous des sessions mortes (sans risque pour les utilisateurs connectés), ou de purger les verrous d'une session précise.

            - Pour une fiche bloquée : choisissez le type (article, document, tiers, compte, journal…), saisissez son code exact, puis Chercher. Les fiches trouvées s'affichent avec leur état ; sélectionnez la verrouillée et cliquez sur Lever le verrou.
            - Le code est celui que vous lisez dans Sage : référence article, n° de pièce, n° de compte, code journal. Le dépôt fait exception et se cherche par son intitulé, son numéro interne n'étant pas visible dans Sage.
            - Un même code peut désigner plusieurs lignes, et c'est voulu : un code journal ramène une ligne par période, un n° de pièce ramène ses homonymes d'autres domaines.
            - Choisissez « Journal sur période » et non « Journal (fiche) » quand un journal est bloqué sur un mois : Sage verrouille alors le couple journal-mois, pas le journal lui-même. La liste vous montre les périodes et celle qui est verrouillée.
            - Un même n° de pièce pouvant exister dans plusieurs domaines et types de document, les candidats sont datés et typés : c'est à vous de désigner la bonne pièce.
            - Lever un verrou sur une fiche en cours de modification par un utilisateur peut lui faire perdre sa saisie.

            Le bloc « Verrous posés » liste les verrous existants avec leur détenteur, la table et la fiche concernées. Il n'apparaît que sur une base mutualisée (SPC) : c'est la seule configuration où Sage conserve ses verrous dans des tables. Sur une installation classique, il les garde en mémoire du serveur et aucune liste n'est possible — passez alors par la recherche par fiche.

            En mode mutualisé, la recherche par fiche est au contraire masquée : la liste donne la même information en mieux, et elle voit des verrous que la recherche ne sait pas atteindre. Ouvrir un journal sur une période, par exemple, ne verrouille pas le journal mais la ligne du couple journal-mois.

            « Supprimer ce verrou » n'agit que sur la ligne sélectionnée. Si le détenteur est encore connecté, il continuera de croire qu'il détient le verrou : deux modifications concurrentes de la même fiche deviennent possibles. Préférez donc toujours la purge des sessions mortes, qui ne présente aucun risque.
            """),
    };

    /// <summary>Table des matières de l'aide (sections d'entrée au premier niveau).</summary>
    private static readonly (string Section, string[] Keys)[] Outline =
    {
        ("Général",                 new[] { "accueil", "parametres" }),
        ("Renommage des codes",     new[] { "renommer", "renommeranalytique" }),
        ("Mise en sommeil",         new[] { "sommeil", "sommeilanalytique" }),
        ("Comptabilité",            new[] { "reaffectation", "modelereglement", "cloture" }),
        ("Sauvegardes & restauration", new[] { "sauvegardes", "restaurations", "planification" }),
        ("Traitements Sage",        new[] { "tachessage" }),
        ("Migration & maintenance", new[] { "migrerraccourcis", "creerfichierssage" }),
        ("Utilisateurs & sessions", new[] { "gestionutilisateurs", "deconnecter", "verrous" }),
        ("Outils",                  new[] { "editeurrequetes", "recherche" }),
    };

    /// <summary>Entrées de la table des matières, dans l'ordre d'affichage.</summary>
    public static IReadOnlyList<HelpEntry> Entries { get; } = Outline
        .SelectMany(s => s.Keys.Select(k => new HelpEntry(k, s.Section, Topics[k])))
        .ToList();
}
