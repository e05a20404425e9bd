using System.Diagnostics;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>L'écran, la saisie et le presse-papiers de ce PC : la capture et la saisie passent
/// par les classes d'écran (<see cref="EcranLinux"/>, <see cref="EcranX11"/>).</summary>
public sealed partial class ConsoleServeur
{
    /// <summary>L'écran suivi par une session : la capture gardée d'une image à l'autre et la vue demandée.</summary>
    private sealed class EcranSession : IDisposable
    {
        private EcranLinux? _linux;
        private ZoneVue? _vue;
        private bool _vueDonnee;

        /// <summary>La partie de l'écran demandée par ecran-vue ; nulle pour tout l'écran.</summary>
        public void Vue(ZoneVue? vue)
        {
            _vue = vue;
            _vueDonnee = true;
        }

        /// <summary>Une image : vidéo quand le mode demandé en porte une (tuiles-h264…), sinon des tuiles.</summary>
        public async Task<EcranTuiles.Resultat> CapturerAsync(Requete r)
        {
            var ecran = _linux ??= new EcranLinux();
            if (r.ImageCle) ecran.DemanderCle();
            var demande = _vueDonnee ? r with { Vue = _vue } : r;
            // Le codeur n'a rien rendu cette fois (image retenue, codeur rayé) : des tuiles pour cette image.
            return await ecran.CapturerAsync(demande, r.ModeImage is { } mode && mode.StartsWith("tuiles-h264", StringComparison.Ordinal))
                ?? await ecran.CapturerAsync(demande, false);
        }

        public void Dispose()
        {
            _linux?.Dispose();
            _linux = null;
        }
    }

    /// <summary>
    /// ecran, ecran-suite, ecran-image : sans <see cref="Requete.ModeImage"/>, une capture PNG
    /// (console du technicien) ; avec, l'image suivante du flux d'images de la session.
    /// L'en-tête est suivi des données en blocs et de la trame de fin.
    /// </summary>
    private async Task EcranAsync(Stream flux, Session session, Requete r, CancellationToken jeton)
    {
        Reponse entete;
        byte[] donnees;
        try
        {
            if (!OperatingSystem.IsLinux())
                throw new InvalidOperationException("capture d'ecran : pas de capture sur ce systeme");
            if (r.Fenetre is not null || r.PremierPlan)
                throw new InvalidOperationException("capture d'une fenetre : sous Windows seulement");
            if (r.ModeImage is null)
            {
                var (png, l, h, curseur, moniteurs) = await Task.Run(() => EcranLinux.Capture(r.Ecran, r.LargeurMax), jeton)
                    .ConfigureAwait(false);
                entete = new Reponse
                {
                    Ok = true, Largeur = l, Hauteur = h, Moniteurs = moniteurs, Taille = png.Length,
                    CurseurX = curseur.X, CurseurY = curseur.Y, Codec = "png",
                };
                donnees = png;
            }
            else
            {
                session.Ecran ??= new EcranSession();
                (entete, donnees) = await session.Ecran.CapturerAsync(r).ConfigureAwait(false);
                // Ce PC répond aux ecran-ping du technicien.
                entete = entete with { Ping = true };
            }
        }
        catch (InvalidOperationException e)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(e.Message), jeton).ConfigureAwait(false);
            return;
        }
        await ConsoleProtocole.EcrireReponseAsync(flux, entete, jeton).ConfigureAwait(false);
        if (!entete.Ok) return;
        using var source = new MemoryStream(donnees, writable: false);
        await ConsoleProtocole.EnvoyerFluxAsync(flux, source, jeton).ConfigureAwait(false);
    }

    /// <summary>La souris et le clavier ; en lecture seule, seules les saisies admises passent.</summary>
    private Reponse Entree(Session session, Requete r)
    {
        var (admise, refus) = LectureSeule.Appliquer(r, session.Voir || options.LectureSeule);
        if (refus is not null) return Reponse.Echec(refus);
        if (!OperatingSystem.IsLinux()) return Reponse.Echec("saisie : pas de saisie a distance sur ce systeme");
        var x11 = EcranX11.Instance ?? throw new InvalidOperationException("saisie impossible : " + EcranX11.Raison);
        return x11.Saisir(admise) is { } erreur ? Reponse.Echec(erreur) : new Reponse { Ok = true };
    }

    /// <summary>Les fenêtres du bureau X11, la plus haute d'abord ; celles du seul processus nommé par
    /// <see cref="Requete.Texte"/> (--processus) s'il y en a un, toutes avec <see cref="Requete.Recursif"/> (--tout).
    /// Largeur et Hauteur : le bureau entier, auquel se rapportent les places des fenêtres.</summary>
    private static Reponse Fenetres(Requete r)
    {
        var x11 = EcranX11.Instance ?? throw new InvalidOperationException("fenetres : " + EcranX11.Raison);
        var liste = x11.Fenetres(r.Recursif)
            .Where(f => r.Texte is not { Length: > 0 } nom || f.Processus.Equals(nom, StringComparison.OrdinalIgnoreCase)).ToList();
        var bureau = x11.Zone(0);
        return new Reponse
        {
            Ok = true, SortieStandard = JsonSerializer.Serialize(liste, JsonFenetres.Default.ListFenetre),
            Largeur = bureau.Largeur, Hauteur = bureau.Hauteur,
        };
    }

    /// <summary>
    /// Le presse-papiers de ce PC, par xclip (X11) ou wl-copy/wl-paste (Wayland) : lire rend le
    /// texte (Contenu = « texte »), ecrire le remplace.
    /// </summary>
    private static Reponse PressePapiers(Requete r)
    {
        if (OperatingSystem.IsWindows()) return Reponse.Echec("presse-papiers : pas encore repris sous Windows");
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 };
        switch (r.Action)
        {
            case "lire":
                var (code, texte) = Outil(wayland ? "wl-paste" : "xclip", wayland ? ["--no-newline"] : ["-selection", "clipboard", "-o"], null);
                return code == 0
                    ? new Reponse { Ok = true, Contenu = texte.Length > 0 ? "texte" : null, SortieStandard = texte }
                    : new Reponse { Ok = true };
            case "ecrire":
                var (ecrit, erreur) = Outil(wayland ? "wl-copy" : "xclip", wayland ? [] : ["-selection", "clipboard", "-i"], r.Texte ?? "");
                return ecrit == 0 ? new Reponse { Ok = true } : Reponse.Echec("presse-papiers : " + erreur);
            default:
                return Reponse.Echec($"presse-papiers : {r.Action} non pris en charge sur ce PC");
        }
    }

    /// <summary>Lance un outil du presse-papiers ; son code de sortie et sa sortie (ou son erreur).</summary>
    private static (int Code, string Texte) Outil(string programme, string[] arguments, string? entree)
    {
        var info = new ProcessStartInfo(programme)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = entree is not null,
        };
        foreach (var a in arguments) info.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(info)!;
            if (entree is not null)
            {
                p.StandardInput.Write(entree);
                p.StandardInput.Close();
            }
            var sortie = entree is null ? p.StandardOutput.ReadToEnd() : "";
            if (!p.WaitForExit(5000)) { p.Kill(); return (-1, $"{programme} ne rend pas la main"); }
            return (p.ExitCode, p.ExitCode == 0 ? sortie : p.StandardError.ReadToEnd().Trim());
        }
        catch (System.ComponentModel.Win32Exception) { return (-1, $"{programme} absent de ce PC"); }
    }
}
