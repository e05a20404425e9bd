/*
 * Builds the library of PowerShell command templates that the technician picks from in the
 * toolbox, and stores it in commandes.json in the support data folder. Charger reads that file, or
 * creates it from Defauts when it is missing; Enregistrer writes back whatever list it is given.
 * Charger does not add the built-in commands itself: AvecIntegrees adds the ones the file lacks.
 * Before a script is sent, Parametres lists its {{...}} placeholders so values can be asked for,
 * and Remplir puts those values into the text. Both use the same Parametre pattern, so they always
 * agree on what counts as a placeholder.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ElneRel.Protocole;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Les commandes que le technicien peut envoyer depuis la boîte à outils.
///
/// Une commande ajoutée (dans commandes.json, qui ne suit pas le logiciel) ou une
/// commande intégrée nouvelle (livrée avec le logiciel) apparaissent sans rien
/// effacer du reste.
///
/// Une commande contient des parties variables : {{ip}}, ou {{porta=502}} pour
/// donner une valeur par défaut. Le technicien les remplit avant d'envoyer.
/// </summary>
public static class BibliothequeCommandes
{
    /// <summary>
    /// Used only by Enregistrer: indented output puts each command and each property on its own
    /// line in commandes.json.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Group 1 is the placeholder name (letters, digits, underscore) and group 2 is the optional
    /// default, which may be empty but cannot contain '}'. For "{{porta=502}}" group 1 is "porta"
    /// and group 2 is "502". For "{{ip}}" group 2 does not take part, and its Value is the empty
    /// string. A name with a hyphen or a space, such as "{{mon-port}}", does not match, so it stays
    /// in the script as literal text.
    /// </summary>
    private static readonly Regex Parametre = new(@"\{\{(\w+)(?:=([^}]*))?\}\}");

    // Les commandes intégrées, livrées avec le logiciel : elles rejoignent la
    // bibliothèque même quand commandes.json existe déjà.
    public static readonly IReadOnlyList<Commande> Integrees = new[]
    {
        new Commande
        {
            // The script reads and reports only, and it stops itself: both the event loop and the
            // ipinfo.io lookups check the same 60-second deadline, and the loop also stops after
            // 20000 events. Origine caches one answer per address. The first failed lookup sets
            // Muet, so every later external address shows '?' and no further requests are made.
            // Est-Externe excludes loopback, private and link-local ranges. Events are read newest
            // first, so $debut ends on the oldest event read, and only the first accepted access
            // seen, the most recent, is kept as $dernierAcces.
            Categorie = "Sécurité",
            Nom = "Surveillance VNC : qui est connecté, qui force l'entrée",
            Description = "TightVNC : état, port, filtrage, connexions ouvertes, " +
                          "mots de passe refusés, accès acceptés, adresses les plus actives. " +
                          "Lecture seule, environ une minute au plus. Seule sortie réseau : " +
                          "les adresses externes sont envoyées à ipinfo.io pour leur pays, " +
                          "ville et opérateur ; sans réponse, le reste s'affiche quand même.",
            Script = """
                & {
                    $ErrorActionPreference = 'SilentlyContinue'
                    $ProgressPreference = 'SilentlyContinue'
                    $limite = (Get-Date).AddSeconds(60)
                    $maxEvenements = 20000

                    $service = Get-Service tvnserver
                    $processus = Get-Process tvnserver
                    $cle = Get-ItemProperty 'HKLM:\SOFTWARE\TightVNC\Server'
                    if (-not $cle) { $cle = Get-ItemProperty 'HKCU:\Software\TightVNC\Server' }
                    if (-not $service -and -not $processus -and -not $cle) {
                        "TightVNC n'est pas installe sur $env:COMPUTERNAME."
                        return
                    }
                    $port = 5900
                    if ($cle -and $cle.RfbPort) { $port = [int]$cle.RfbPort }
                    $etat = if ($service) { "service $($service.Status)" } elseif ($processus) { 'lance hors service' } else { 'installe, ni service ni processus' }
                    $filtre = if ($cle -and "$($cle.IpAccessControl)".Trim()) { 'oui' } else { 'non' }

                    try { [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12 } catch {}
                    $origines = @{}
                    $ipinfo = @{ Muet = $false }
                    function Est-Externe([string]$ip) {
                        return $ip -notmatch '^(127\.|::1|0\.0\.0\.0|::$|10\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.|169\.254\.|fe80|f[cd])'
                    }
                    function Origine([string]$ip) {
                        if ($origines.ContainsKey($ip)) { return $origines[$ip] }
                        $o = [pscustomobject]@{ Pays = '?'; Ville = '?'; Operateur = '?' }
                        if (-not (Est-Externe $ip)) {
                            $o = [pscustomobject]@{ Pays = 'local'; Ville = ''; Operateur = '' }
                        } elseif (-not $ipinfo.Muet -and (Get-Date) -lt $limite) {
                            try {
                                $r = Invoke-RestMethod "https://ipinfo.io/$ip/json" -TimeoutSec 4 -ErrorAction Stop
                                if ($r.country) { $o = [pscustomobject]@{ Pays = "$($r.country)"; Ville = "$($r.city)"; Operateur = ("$($r.org)" -replace '^AS\d+\s*', '') } }
                            } catch {
                                $ipinfo.Muet = $true
                            }
                        }
                        $origines[$ip] = $o
                        return $o
                    }
                    function Couper([string]$texte, [int]$n) {
                        if ($texte.Length -gt $n) { return $texte.Substring(0, $n - 1) + '.' }
                        return $texte
                    }

                    # les connexions ouvertes maintenant
                    $connexions = @()
                    $connexionsConnues = $true
                    if (Get-Command Get-NetTCPConnection) {
                        $connexions = @(Get-NetTCPConnection -State Established -LocalPort $port | ForEach-Object {
                            [pscustomobject]@{ Ip = ($_.RemoteAddress -replace '^::ffff:', ''); Depuis = $_.CreationTime }
                        })
                    } else {
                        $lignes = netstat -an
                        if ($lignes) {
                            $connexions = @($lignes | Where-Object { $_ -match 'ESTABLISHED' -and $_ -match "^\s*TCP\s+\S+:$port\s" } | ForEach-Object {
                                [pscustomobject]@{ Ip = ((($_ -split '\s+')[3] -replace ':\d+$', '') -replace '[\[\]]', ''); Depuis = $null }
                            })
                        } else {
                            $connexionsConnues = $false
                        }
                    }
                    $connexions = @($connexions | Sort-Object Ip)
                    $externes = @($connexions | Where-Object { Est-Externe $_.Ip })
                    $ipOuvertes = @($connexions | ForEach-Object { $_.Ip } | Sort-Object -Unique)

                    # le journal, du plus recent au plus ancien
                    $maintenant = Get-Date
                    $refus = 0; $enUneHeure = 0; $enDixMinutes = 0; $lus = 0
                    $acces = 0; $dernierAcces = $null; $debut = $null; $journalErreur = $null; $coupe = $false
                    $parIp = @{}
                    $dernieres = New-Object System.Collections.ArrayList
                    $lecteur = $null
                    try {
                        $requete = New-Object System.Diagnostics.Eventing.Reader.EventLogQuery('Application', [System.Diagnostics.Eventing.Reader.PathType]::LogName, "*[System[Provider[@Name='tvnserver']]]")
                        $requete.ReverseDirection = $true
                        $lecteur = New-Object System.Diagnostics.Eventing.Reader.EventLogReader($requete)
                        while ($true) {
                            if ($lus -ge $maxEvenements -or (Get-Date) -ge $limite) { $coupe = $true; break }
                            $e = $lecteur.ReadEvent()
                            if (-not $e) { break }
                            $lus++
                            $quand = $e.TimeCreated
                            $debut = $quand
                            $texte = $null
                            try { $texte = $e.FormatDescription() } catch {}
                            if (-not $texte) { $texte = ($e.Properties | ForEach-Object { $_.Value }) -join ' ' }
                            $e.Dispose()
                            # le debut de ligne compte : "The client ... has been disconnected for the reason:
                            # Authentication failed from ..." est la meme tentative, ecrite une seconde fois
                            if ($texte -match '^\s*Authentication failed from\s+(\S+?)[\.,]?\s*$') {
                                $ip = $Matches[1]
                                $refus++
                                if ($quand -gt $maintenant.AddHours(-1)) { $enUneHeure++ }
                                if ($quand -gt $maintenant.AddMinutes(-10)) { $enDixMinutes++ }
                                if ($parIp.ContainsKey($ip)) { $parIp[$ip].Nombre++ } else { $parIp[$ip] = [pscustomobject]@{ Ip = $ip; Nombre = 1; Dernier = $quand } }
                                if ($dernieres.Count -lt 8) { [void]$dernieres.Add([pscustomobject]@{ Heure = $quand; Ip = $ip }) }
                            } elseif ($texte -match '(?i)authentication passed|authentication succeeded|accepted' -and $texte -notmatch '(?i)failed|not accepted|rejected|refused') {
                                $acces++
                                if (-not $dernierAcces) {
                                    $ipAcces = if ($texte -match '(\d+\.\d+\.\d+\.\d+)') { $Matches[1] } else { '?' }
                                    $dernierAcces = [pscustomobject]@{ Heure = $quand; Ip = $ipAcces }
                                }
                            }
                        }
                    } catch {
                        $journalErreur = $_.Exception.Message
                    } finally {
                        if ($lecteur) { $lecteur.Dispose() }
                    }

                    "SURVEILLANCE VNC - $env:COMPUTERNAME - $($maintenant.ToString('dd/MM/yyyy HH:mm:ss'))"
                    "Serveur TightVNC : $etat | port $port | filtrage par IP : $filtre"
                    ''
                    'QUI EST CONNECTE'
                    if (-not $connexionsConnues) {
                        '   connexions illisibles sur ce PC'
                    } elseif ($connexions.Count -eq 0) {
                        '   personne en ce moment'
                    } else {
                        $alerte = if ($externes.Count -gt 0) { 'ALERTE : ' } else { '' }
                        "   ${alerte}$($connexions.Count) connexion(s), dont $($externes.Count) depuis Internet"
                        '{0,-16} {1,-9} {2,-5} {3,-18} {4}' -f 'Adresse', 'Depuis', 'Pays', 'Ville', 'Operateur'
                        foreach ($c in $connexions) {
                            $o = Origine $c.Ip
                            $depuis = if ($c.Depuis) { $c.Depuis.ToString('HH:mm:ss') } else { '?' }
                            '{0,-16} {1,-9} {2,-5} {3,-18} {4}' -f $c.Ip, $depuis, $o.Pays, (Couper $o.Ville 18), (Couper $o.Operateur 32)
                        }
                    }
                    ''
                    'QUI FORCE L''ENTREE'
                    if ($journalErreur) {
                        "   journal de Windows illisible : $journalErreur"
                    } else {
                        $alerte = if ($enUneHeure -gt 0) { 'ALERTE : ' } else { '' }
                        "   ${alerte}mots de passe refuses : $enDixMinutes en 10 min | $enUneHeure en 1 h | $refus au total, par $($parIp.Count) adresses"
                        if ($debut) { "   le journal lu remonte au $($debut.ToString('dd/MM/yyyy HH:mm')) ($lus evenements)" }
                        if ($coupe) { "   lecture arretee a $lus evenements : les plus anciens ne sont pas comptes" }
                        if ($dernierAcces) {
                            "   ATTENTION : $acces acces accepte(s) dans le journal. Dernier : $($dernierAcces.Heure.ToString('dd/MM HH:mm:ss')) depuis $($dernierAcces.Ip)"
                        } else {
                            "   aucun acces accepte dans cette partie du journal (cela ne prouve pas qu'il n'y en a jamais eu)"
                        }
                        ''
                        'Les adresses les plus actives (* : connectee en ce moment)'
                        $groupes = @($parIp.Values | Sort-Object Nombre -Descending | Select-Object -First 12)
                        if ($groupes.Count -eq 0) {
                            '   aucune tentative dans le journal'
                        } else {
                            '{0,1} {1,7}  {2,-16} {3,-5} {4,-18} {5,-32} {6}' -f '', 'Refus', 'Adresse', 'Pays', 'Ville', 'Operateur', 'Dernier'
                            foreach ($g in $groupes) {
                                $o = Origine $g.Ip
                                $ouverte = if ($ipOuvertes -contains $g.Ip) { '*' } else { '' }
                                '{0,1} {1,7}  {2,-16} {3,-5} {4,-18} {5,-32} {6}' -f $ouverte, $g.Nombre, $g.Ip, $o.Pays, (Couper $o.Ville 18), (Couper $o.Operateur 32), $g.Dernier.ToString('dd/MM HH:mm:ss')
                            }
                            ''
                            'Les dernieres tentatives'
                            foreach ($t in $dernieres) {
                                $o = Origine $t.Ip
                                '{0}  {1,-16} {2,-5} {3}' -f $t.Heure.ToString('dd/MM HH:mm:ss'), $t.Ip, $o.Pays, (Couper $o.Operateur 40)
                            }
                        }
                    }
                    if ($ipinfo.Muet) {
                        ''
                        'ipinfo.io ne repond pas : pays, ville et operateur inconnus (?) pour les adresses restantes.'
                    }
                }
                """,
        },
    };

    // Ce que le technicien voit la première fois : les commandes intégrées,
    // suivies des commandes de base.
    public static readonly IReadOnlyList<Commande> Defauts =
    [
        .. Integrees,
        new Commande
        {
            Categorie = "Système",
            Nom = "Informations système",
            Script =
                "Get-ComputerInfo | Select-Object CsName, WindowsProductName, WindowsVersion, OsArchitecture, CsTotalPhysicalMemory, OsLastBootUpTime | Format-List",
        },
        new Commande
        {
            Categorie = "Système",
            Nom = "Espace disque",
            Script =
                "Get-PSDrive -PSProvider FileSystem | Select-Object Name, @{n='Libre (Go)';e={[math]::Round($_.Free/1GB,1)}}, @{n='Utilisé (Go)';e={[math]::Round($_.Used/1GB,1)}} | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Système",
            Nom = "Durée depuis le démarrage",
            Script =
                "$b = (Get-CimInstance Win32_OperatingSystem).LastBootUpTime; \"Démarré le : $b\"; \"Allumé depuis : $((Get-Date) - $b)\"",
        },
        new Commande
        {
            Categorie = "Système",
            Nom = "Dernières mises à jour Windows",
            Script =
                "Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object -First 15 HotFixID, Description, InstalledOn | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Système",
            Nom = "Utilisateurs connectés",
            Script = "query user 2>&1",
        },
        new Commande
        {
            Categorie = "Système",
            Nom = "Programmes installés",
            Script =
                "Get-ItemProperty HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*, HKLM:\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\* -ErrorAction SilentlyContinue | Where-Object DisplayName | Sort-Object DisplayName | Select-Object DisplayName, DisplayVersion, Publisher | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Processus",
            Nom = "Top CPU",
            Script =
                "Get-Process | Sort-Object CPU -Descending | Select-Object -First 15 Id, ProcessName, CPU, @{n='Mo';e={[int]($_.WorkingSet64/1MB)}} | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Processus",
            Nom = "Top mémoire",
            Script =
                "Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 15 Id, ProcessName, @{n='Mo';e={[int]($_.WorkingSet64/1MB)}}, Path | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Processus",
            Nom = "Chercher un processus",
            Script =
                "Get-Process *{{nom}}* | Select-Object Id, ProcessName, StartTime, Path | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Processus",
            Nom = "Processus de C:\\Welsario",
            Script =
                "Get-CimInstance Win32_Process | Where-Object { $_.ExecutablePath -like 'C:\\Welsario\\*' } | Select-Object ProcessId, Name, CommandLine | Format-Table -AutoSize | Out-String -Width 250",
        },
        new Commande
        {
            Categorie = "Réseau",
            Nom = "Configuration IP",
            Script = "ipconfig /all",
        },
        new Commande
        {
            Categorie = "Réseau",
            Nom = "Ports en écoute",
            Script =
                "Get-NetTCPConnection -State Listen | Select-Object LocalAddress, LocalPort, OwningProcess, @{n='Processus';e={(Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName}} | Sort-Object LocalPort | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Réseau",
            Nom = "Ping",
            Script = "Test-Connection {{ip=192.168.10.101}} -Count 4",
        },
        new Commande
        {
            Categorie = "Réseau",
            Nom = "Tester un port TCP",
            Script =
                "Test-NetConnection {{ip=192.168.10.101}} -Port {{porta=502}} | Select-Object ComputerName, RemotePort, TcpTestSucceeded",
        },
        new Commande
        {
            Categorie = "Réseau",
            Nom = "Connexions établies",
            Script =
                "Get-NetTCPConnection -State Established | Select-Object LocalPort, RemoteAddress, RemotePort, @{n='Processus';e={(Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName}} | Sort-Object Processus | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Services",
            Nom = "Chercher un service",
            Script =
                "Get-Service *{{nom}}* | Select-Object Status, StartType, Name, DisplayName | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Services",
            Nom = "Automatiques arrêtés",
            Script =
                "Get-CimInstance Win32_Service -Filter \"StartMode='Auto' AND State<>'Running'\" | Select-Object Name, DisplayName, State | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "Services",
            Nom = "Redémarrer un service",
            Script =
                "Restart-Service -Name '{{nom}}' -PassThru | Select-Object Status, Name",
        },
        new Commande
        {
            Categorie = "Journaux",
            Nom = "Erreurs système (24 h)",
            Script =
                "Get-WinEvent -FilterHashtable @{LogName='System'; Level=1,2; StartTime=(Get-Date).AddDays(-1)} -MaxEvents 30 -ErrorAction SilentlyContinue | Select-Object TimeCreated, ProviderName, Id, Message | Format-Table -Wrap",
        },
        new Commande
        {
            Categorie = "Journaux",
            Nom = "Erreurs applications (24 h)",
            Script =
                "Get-WinEvent -FilterHashtable @{LogName='Application'; Level=1,2; StartTime=(Get-Date).AddDays(-1)} -MaxEvents 30 -ErrorAction SilentlyContinue | Select-Object TimeCreated, ProviderName, Id, Message | Format-Table -Wrap",
        },
        new Commande
        {
            Categorie = "Journaux",
            Nom = "Fin d'un fichier",
            Script = "Get-Content -Path '{{chemin}}' -Tail {{lignes=50}}",
        },
        new Commande
        {
            Categorie = "ElneRel",
            Nom = "Dossier C:\\Settings",
            Script =
                "Get-ChildItem C:\\Settings | Sort-Object LastWriteTime -Descending | Select-Object -First 30 LastWriteTime, Length, Name | Format-Table -AutoSize",
        },
        new Commande
        {
            Categorie = "ElneRel",
            Nom = "Journal de l'Assistance",
            // Le programme d'assistance peut tourner comme service (ProgramData) ou
            // dans une session utilisateur (LocalAppData de ce profil). On cherche
            // partout, sans connaître le chemin d'avance.
            Script =
                "$f = @(Get-ChildItem \"$env:ProgramData\\ElneRel\\Journaux\\elnerel-console-*.log\", \"$env:SystemDrive\\Users\\*\\AppData\\Local\\ElneRel\\Journaux\\elnerel-console-*.log\" -ErrorAction SilentlyContinue) | Sort-Object LastWriteTime -Descending | Select-Object -First 1; if ($f) { $f.FullName; Get-Content $f.FullName -Tail 40 } else { 'Aucun journal de l''Assistance (ProgramData\\ElneRel\\Journaux ni LocalAppData des profils)' }",
        },
    ];

    /// <summary>
    /// Recomputed on every access from ModeSupport.DossierDonnees, so Charger and Enregistrer
    /// always use the folder that property returns at the time of the call.
    /// </summary>
    public static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "commandes.json");

    /// <summary>
    /// Returns a new list on each call. The caller can add to it or reorder it and then pass it to
    /// Enregistrer.
    /// </summary>
    public static List<Commande> Charger()
    {
        // When the file is missing, Charger writes the defaults first, so the next call reads them
        // back from disk. This write sits outside the try below, so an error while writing reaches
        // the caller.
        if (!File.Exists(Fichier))
        {
            // Defauts includes Integrees, so a freshly created file already contains the built-in
            // commands. AvecIntegrees therefore adds nothing to it until one of them is removed or
            // renamed.
            Enregistrer(Defauts);
            // ToList makes a separate list, so adding or removing commands in the result leaves
            // the static Defauts list unchanged.
            return Defauts.ToList();
        }
        // The filter below catches only three exception types: an unreadable or invalid file falls
        // back to the defaults, and any other exception type propagates.
        try
        {
            // A null result gives an empty list rather than the defaults, so the technician sees
            // no commands at all until some are added.
            return FichierAtomique.LireJson<List<Commande>>(Fichier) ?? new List<Commande>();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The defaults are returned but not written. The unreadable file stays on disk as it
            // is, and the next Enregistrer call replaces it with the list passed in.
            return Defauts.ToList();
        }
    }

    /// <summary>
    /// The whole list replaces the file's contents: a command left out of the list passed in is
    /// gone from commandes.json. ToList runs the enumerable once, before the write starts, so a
    /// lazy sequence such as the result of AvecIntegrees is fully built first.
    /// </summary>
    public static void Enregistrer(IEnumerable<Commande> commandes) =>
        FichierAtomique.EcrireJson(Fichier, commandes.ToList(), Options);

    /// <summary>Les parties variables d'une commande, sans doublon.</summary>
    public static List<(string Nom, string Defaut)> Parametres(string script)
    {
        // Placeholders are kept in the order of their first appearance in the script, which gives
        // a stable order for asking the technician.
        var parametres = new List<(string, string)>();
        // Matches returns every occurrence in order. An empty script, or one without placeholders,
        // gives an empty list.
        foreach (Match m in Parametre.Matches(script))
        {
            // The comparison below is exact and case-sensitive, so "{{Ip}}" and "{{ip}}" are two
            // separate parameters.
            var nom = m.Groups[1].Value;
            // For a repeated name only the first occurrence counts, along with its default. For
            // "{{ip=1}} ... {{ip=2}}" the result is ("ip", "1"). For "{{ip}} ... {{ip=2}}" the
            // default is "", because the first occurrence has none. Remplir is not affected by
            // this choice: it still falls back to each occurrence's own default.
            if (!parametres.Exists(p => p.Item1 == nom))
                parametres.Add((nom, m.Groups[2].Value));
        }
        // The tuples come back with their Nom/Defaut element names from the return type, even
        // though they were built unnamed.
        return parametres;
    }

    public static string Remplir(string script, IReadOnlyDictionary<string, string> valeurs) =>
        Parametre.Replace(script,
            m => valeurs.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Groups[2].Value);

    /// <summary>
    /// Les commandes du fichier, suivies des commandes intégrées qui n'y figurent pas encore.
    /// Comparées par nom et catégorie : une commande intégrée dont le script a été modifié ne revient pas en double.
    /// </summary>
    public static IEnumerable<Commande> AvecIntegrees(IEnumerable<Commande> commandes)
    {
        // Running the input once into a list means the Any below scans a fixed list. It also
        // avoids enumerating a lazy input once for each built-in command.
        var liste = commandes.ToList();
        // The file's commands come first, in their own order, followed by the missing built-in
        // commands in Integrees order. Matching uses exact string equality on both Nom and
        // Categorie. A built-in command that was renamed or moved to another category in the file
        // comes back alongside the edited copy. The Where is deferred, so Integrees is filtered
        // each time the result is enumerated.
        return liste.Concat(Integrees.Where(i =>
            !liste.Any(c => c.Nom == i.Nom && c.Categorie == i.Categorie)));
    }
}
