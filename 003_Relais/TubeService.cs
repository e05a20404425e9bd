using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>Le tube nommé entre le service ElneRel (compte système) et l'interface de la personne : une ligne
/// de demande (op et arguments séparés par des tabulations), une ligne de réponse (« OK … » ou « ERREUR … »).</summary>
public static class TubeService
{
    public const string Nom = "ElneRelClient-Service";
    public const int LigneMax = 65_536;

    /// <summary>Celui qui appelle par le tube : sa session Windows.</summary>
    public sealed record Appelant(uint Session);

    /// <summary>Ce que le service sait faire pour l'interface.</summary>
    public sealed record Operations(
        Func<string> IdClient,
        Func<string, (string Login, long Date, string Signature)> SignerDemandePc,
        IPersonne Personne,
        Func<Appelant, string?> Encore,
        Func<string?> IdChange,
        Func<string[]?, (string Id, string Etat, string By, string? Erreur)> TransfertAgent,
        Func<string, string, DateTime, string, (string Login, DemandeTelegram.Demande Demande, string Signature)> SignerDemandeTelegram,
        Func<CancellationToken, Task<string?>>? MiseAJour);

    /// <summary>Refus d'un appelant qui n'est pas la personne de cette session.</summary>
    public static Func<Appelant, string?> PersonneDeLaSession(uint session)
        => a => a.Session == session ? null : $"appel depuis la session {a.Session}, le service sert la session {session}";

    /// <summary>Motif du refus d'un texte à passer par le tube (contrôle, lien), null s'il passe.</summary>
    public static string? MessageRefuse(string message)
    {
        if (message.Any(c => char.IsControl(c) && c != '\n')) return "caractere de controle";
        if (message.Contains("://", StringComparison.Ordinal) || message.Contains("www.", StringComparison.OrdinalIgnoreCase))
            return "lien interdit";
        return null;
    }

    /// <summary>Le tube appartient-il au propriétaire attendu (le système sans propriétaire donné) ?</summary>
    public static bool Proprietaire(PipeStream tube, SecurityIdentifier? proprietaire)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var attendu = proprietaire ?? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var proprio = tube.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        return attendu.Equals(proprio);
    }

    /// <summary>Les droits d'un tube du service : le système le tient, les sessions ouvertes au clavier y lisent et
    /// écrivent.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static PipeSecurity SecuriteInteractive()
    {
        var securite = new PipeSecurity();
        securite.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        securite.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        return securite;
    }

    /// <summary>Une ligne UTF-8, null à la fermeture ou au-delà de <paramref name="max"/> octets.</summary>
    public static async Task<string?> LireLigneAsync(Stream flux, int max, CancellationToken jeton)
    {
        var tampon = new List<byte>();
        var octet = new byte[1];
        while (tampon.Count <= max)
        {
            if (await flux.ReadAsync(octet, jeton).ConfigureAwait(false) == 0) return null;
            if (octet[0] == (byte)'\n') return Encoding.UTF8.GetString([.. tampon]).TrimEnd('\r');
            tampon.Add(octet[0]);
        }
        return null;
    }

    /// <summary>Sert le tube (Windows) : une demande par connexion.</summary>
    public static async Task EcouterAsync(Operations operations, Action<string> trace, CancellationToken jeton, string nom = Nom)
    {
        if (!OperatingSystem.IsWindows()) { trace("tube du service : Windows seulement"); return; }
        while (!jeton.IsCancellationRequested)
        {
            var tube = NamedPipeServerStreamAcl.Create(nom, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, SecuriteInteractive());
            try { await tube.WaitForConnectionAsync(jeton).ConfigureAwait(false); }
            catch (OperationCanceledException) { await tube.DisposeAsync(); return; }
            _ = Task.Run(async () =>
            {
                await using var _ = tube;
                try
                {
                    var ligne = await LireLigneAsync(tube, LigneMax, jeton).ConfigureAwait(false);
                    if (ligne is null) return;
                    Natif.Kernel32.GetNamedPipeClientSessionId(tube.SafePipeHandle.DangerousGetHandle(), out var session);
                    var reponse = operations.Encore(new Appelant(session)) is { } refus
                        ? "ERREUR " + refus
                        : await TraiterAsync(operations, ligne.Split('\t'), jeton).ConfigureAwait(false);
                    await tube.WriteAsync(Encoding.UTF8.GetBytes(reponse.ReplaceLineEndings(" ") + "\n"), jeton).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException)
                {
                    trace("tube du service : " + e.Message);
                }
            }, CancellationToken.None);
        }
    }

    private static async Task<string> TraiterAsync(Operations o, string[] d, CancellationToken jeton)
    {
        var p = o.Personne;
        string Etat() => "OK " + JsonSerializer.Serialize(p.Etat());
        try
        {
            return d[0] switch
            {
                "version" => "OK " + Identite.Numero,
                "etat" => Etat(),
                "id" => "OK " + o.IdClient() + "\t" + o.IdChange(),
                "demande-pc" when d.Length == 2 && MessageRefuse(d[1]) is null
                    => o.SignerDemandePc(d[1]) is var (login, date, sig) ? $"OK {login}\t{date}\t{sig}" : "ERREUR",
                // Signée avec le code du moment, valable jusqu'au prochain palier.
                "demande-telegram" when d.Length == 2 && p.Etat() is { Code: { } code } etat
                    => o.SignerDemandeTelegram(o.IdClient(), code, etat.ProchainCode, d[1]) is var (login, demande, sig)
                        ? "OK " + login + "\t" + JsonSerializer.Serialize(demande) + "\t" + sig : "ERREUR",
                "transfert" => o.TransfertAgent(d.Length > 1 ? d[1..] : null) is var (id, etat, by, erreur)
                    ? $"OK {id}\t{etat}\t{by}\t{erreur}" : "ERREUR",
                "mise-a-jour" when o.MiseAJour is { } maj => "OK " + await maj(jeton).ConfigureAwait(false),
                "nouveau-code" => Faire(p.NouveauCode),
                "choisir" when d.Length == 2 => p.ChoisirCode(d[1]) ? Etat() : "ERREUR code refuse",
                "revoquer" when d.Length == 2 => Faire(() => p.Revoquer(d[1])),
                "bloquer" => Faire(() => p.Bloquer(TechniciensConnectes.Blocage)),
                "debloquer" => Faire(p.Debloquer),
                "lever-refus" => Faire(p.LeverRefus),
                "terminer" when d.Length == 2 => Faire(() => p.Terminer(d[1])),
                "accord" when d.Length >= 3 && bool.TryParse(d[1], out var actif) && int.TryParse(d[2], out var secondes)
                    => Faire(() => p.Accord(actif, secondes, d.Length > 3 && d[3] == "1")),
                _ => "ERREUR operation inconnue",
            };
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return "ERREUR " + e.Message;
        }

        string Faire(Action action) { action(); return Etat(); }
    }

    /// <summary>Une demande à l'agent du service ; la réponse sans « OK », ou une exception.</summary>
    private static string Demander(params string[] demande)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("pas de service ElneRel hors Windows");
        using var tube = new NamedPipeClientStream(".", Nom, PipeDirection.InOut, PipeOptions.None,
            TokenImpersonationLevel.Identification);
        tube.Connect(2000);
        if (!Proprietaire(tube, null)) throw new IOException("tube du service : proprietaire inattendu");
        tube.Write(Encoding.UTF8.GetBytes(string.Join('\t', demande) + "\n"));
        tube.Flush();
        var reponse = LireLigneAsync(tube, LigneMax, CancellationToken.None).GetAwaiter().GetResult()
                      ?? throw new InvalidOperationException("le service ne connait pas cette demande");
        if (reponse.StartsWith("ERREUR", StringComparison.Ordinal)) throw new InvalidOperationException(reponse[6..].Trim());
        return reponse.Length > 3 ? reponse[3..] : "";
    }

    public static string VersionAgent() => Demander("version");

    public static EtatAide? Etat() => JsonSerializer.Deserialize<EtatAide>(Demander("etat"));

    public static EtatAide? Decider(string op, string[] args) => JsonSerializer.Deserialize<EtatAide>(Demander([op, .. args]));

    public static (string Id, string? Changement) IdEtChangement()
    {
        var d = Demander("id").Split('\t');
        return (d[0], d.Length > 1 && d[1].Length > 0 ? d[1] : null);
    }

    public static (string Login, long Date, string Signature) DemandePc(string message)
    {
        var d = Demander("demande-pc", message).Split('\t');
        return (d[0], long.Parse(d[1], System.Globalization.CultureInfo.InvariantCulture), d[2]);
    }

    public static (string Login, DemandeTelegram.Demande Demande, string Signature) DemandeTelegramService(string message)
    {
        var d = Demander("demande-telegram", message).Split('\t');
        return (d[0], JsonSerializer.Deserialize<DemandeTelegram.Demande>(d[1])!, d[2]);
    }

    /// <summary>Passe une ligne de transfert de clé au service ; rend sa clé publique, l'état du transfert et
    /// l'erreur éventuelle.</summary>
    public static (string Id, string Etat, string By, string? Erreur) Transfert(string[] args)
    {
        var d = Demander(["transfert", .. args]).Split('\t');
        return (d[0], d[1], d[2], d[3].Length > 0 ? d[3] : null);
    }
}
