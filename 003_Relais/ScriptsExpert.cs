using ElneRel.Protocole;
using Microsoft.Win32;

namespace ElneRel.Relais;

/// <summary>
/// SCRIPTS : chaque script est un bloc PowerShell qu'on envoie ENTIER sur la
/// session maintenance.
/// </summary>
public static class ScriptsExpert
{
    // ------------------------------------------------------------------ surveillance VNC

    /// <summary>
    /// SURVEILLANCE VNC, LECTURE SEULE : ce script ne demarre pas,
    /// n'arrete pas, ne modifie pas le service VNC.
    ///
    /// Il raconte deux histoires differentes, et il faut bien les lire :
    /// - les connexions en cours (Get-NetTCPConnection) : qui est dessus MAINTENANT ;
    /// - le journal Application de Windows, source tvnserver : ce n'est PAS le journal
    ///   d'activite de TightVNC. Il ne garde que ce que le serveur juge digne du journal
    ///   systeme : en pratique le demarrage du service et les ECHECS D'AUTHENTIFICATION.
    ///   Un acces REUSSI n'y est presque jamais ecrit. Chaque tentative refusee est
    ///   souvent ecrite deux fois (meme IP) : on ne compte que la ligne qui commence
    ///   par "Authentication failed from".
    ///
    /// Donc : l'absence d'acces enregistre ne prouve pas l'absence d'acces. Le seul signal
    /// fiable pour savoir si quelqu'un est VENU, c'est la connexion qu'il a laissee ouverte.
    /// Les localisations viennent de l'API ipinfo.io (champs country/city/org) et ne sont
    /// demandees qu'aux IP externes affichees. Le script lit au plus 20000 evenements et
    /// s'arrete au bout de 60 s.
    /// </summary>
    public const string SurveillanceVnc =
        @"& {
    $ErrorActionPreference = 'SilentlyContinue'
    $ProgressPreference = 'SilentlyContinue'
    $limite = (Get-Date).AddSeconds(60)
    $maxEvenements = 20000

    $service = Get-Service tvnserver
    $processus = Get-Process tvnserver
    $cle = Get-ItemProperty 'HKLM:\SOFTWARE\TightVNC\Server'
    if (-not $cle) { $cle = Get-ItemProperty 'HKCU:\Software\TightVNC\Server' }
    if (-not $service -and -not $processus -and -not $cle) {
        ""TightVNC n'est pas installe sur $env:COMPUTERNAME.""
        return
    }
    $port = 5900
    if ($cle -and $cle.RfbPort) { $port = [int]$cle.RfbPort }
    $etat = if ($service) { ""service $($service.Status)"" } elseif ($processus) { 'lance hors service' } else { 'installe, ni service ni processus' }
    $filtre = if ($cle -and ""$($cle.IpAccessControl)"".Trim()) { 'oui' } else { 'non' }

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
                $r = Invoke-RestMethod ""https://ipinfo.io/$ip/json"" -TimeoutSec 4 -ErrorAction Stop
                if ($r.country) { $o = [pscustomobject]@{ Pays = ""$($r.country)""; Ville = ""$($r.city)""; Operateur = (""$($r.org)"" -replace '^AS\d+\s*', '') } }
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
            $connexions = @($lignes | Where-Object { $_ -match 'ESTABLISHED' -and $_ -match ""^\s*TCP\s+\S+:$port\s"" } | ForEach-Object {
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
        $requete = New-Object System.Diagnostics.Eventing.Reader.EventLogQuery('Application', [System.Diagnostics.Eventing.Reader.PathType]::LogName, ""*[System[Provider[@Name='tvnserver']]]"")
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
            # le debut de ligne compte : ""The client ... has been disconnected for the reason:
            # Authentication failed from ..."" est la meme tentative, ecrite une seconde fois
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

    ""SURVEILLANCE VNC - $env:COMPUTERNAME - $($maintenant.ToString('dd/MM/yyyy HH:mm:ss'))""
    ""Serveur TightVNC : $etat | port $port | filtrage par IP : $filtre""
    ''
    'QUI EST CONNECTE'
    if (-not $connexionsConnues) {
        '   connexions illisibles sur ce PC'
    } elseif ($connexions.Count -eq 0) {
        '   personne en ce moment'
    } else {
        $alerte = if ($externes.Count -gt 0) { 'ALERTE : ' } else { '' }
        ""   ${alerte}$($connexions.Count) connexion(s), dont $($externes.Count) depuis Internet""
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
        ""   journal de Windows illisible : $journalErreur""
    } else {
        $alerte = if ($enUneHeure -gt 0) { 'ALERTE : ' } else { '' }
        ""   ${alerte}mots de passe refuses : $enDixMinutes en 10 min | $enUneHeure en 1 h | $refus au total, par $($parIp.Count) adresses""
        if ($debut) { ""   le journal lu remonte au $($debut.ToString('dd/MM/yyyy HH:mm')) ($lus evenements)"" }
        if ($coupe) { ""   lecture arretee a $lus evenements : les plus anciens ne sont pas comptes"" }
        if ($dernierAcces) {
            ""   ATTENTION : $acces acces accepte(s) dans le journal. Dernier : $($dernierAcces.Heure.ToString('dd/MM HH:mm:ss')) depuis $($dernierAcces.Ip)""
        } else {
            ""   aucun acces accepte dans cette partie du journal (cela ne prouve pas qu'il n'y en a jamais eu)""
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
}";

}
