using System.Diagnostics;

namespace ElneRel.Relais;

internal sealed partial class EcranLinux
{
    /// <summary>
    /// Une image du flux H.264 : capture X11, conversion NV12, codage. L'image immobile est encore
    /// codée <see cref="Affinages"/> fois, le temps que le codeur l'affine, puis plus rien ne part.
    /// null quand il n'y a pas d'image à envoyer cette fois, ou quand la vidéo est abandonnée
    /// (<see cref="_sansVideo"/> dit pourquoi : les tuiles prennent le relais).
    /// </summary>
    private EcranTuiles.Resultat? CapturerVideo(Requete r)
    {
        var chrono = Stopwatch.StartNew();
        var plein = _x11.Zone(r.Ecran);
        var (zone, utilisee) = Partie(plein, r);
        var bgra = _x11.Capturer(zone, !r.SansCurseur && !r.FlecheAPart, out var curseur);
        curseur = VueEcran.VersEcran(curseur, utilisee, plein.Largeur, plein.Hauteur);
        var l = r.LargeurMax > 0 && zone.Largeur > r.LargeurMax ? r.LargeurMax : zone.Largeur;
        var h = l == zone.Largeur ? zone.Hauteur : (int)Math.Round((double)zone.Hauteur * l / zone.Largeur);
        var capture = chrono.ElapsedMilliseconds;

        int lc = VideoH264.Aligner(l), hc = VideoH264.Aligner(h);
        if (_codeur is null || _codeur.Largeur != lc || _codeur.Hauteur != hc)
        {
            _codeur?.Dispose();
            _debitBase = DebitBase(r, l, h);
            _codeur = CodeurFfmpeg.Creer(lc, hc, (int)(_debitBase * _facteur), _enPanne);
            if (_codeur is null)
            {
                _sansVideo = CodeurFfmpeg.Raison;
                return null;
            }
            _essai.Clear();
            _complete = true;
        }
        if (zone != _zoneVideo || l != _largeur || h != _hauteur)
            _complete = true;

        // L'image à coder, à la largeur voulue par le poste, dans un tampon qui nous appartient.
        if (_reduite?.Length != l * h * 4)
            _reduite = new byte[l * h * 4];
        if (l != zone.Largeur)
            unsafe { fixed (byte* d = bgra) VideoH264.Reduire((nint)d, zone.Largeur * 4, zone.Largeur, zone.Hauteur, _reduite, l, h); }
        else
            bgra.AsSpan(0, l * h * 4).CopyTo(_reduite);

        int colonnes = (l + Cote - 1) / Cote, lignes = (h + Cote - 1) / Cote;
        List<int>? tuiles = null;
        if (!_complete && _precedente?.Length == _reduite.Length)
        {
            tuiles = [];
            for (int i = 0; i < colonnes * lignes; i++)
                if (Differente(_reduite, _precedente, l * 4, i % colonnes, i / colonnes, l, h)) tuiles.Add(i);
        }
        (_precedente, _reduite) = (_reduite, _precedente);
        var cle = _complete || _cleDemandee;
        if (tuiles is { Count: 0 } && !cle)
        {
            // Immobile : encore quelques images pour l'affinage, puis une réponse sans charge.
            if (_affinages >= Affinages)
                return AvecFleche(Reponse(plein, utilisee, l, h, false, [], [], curseur), r, curseur);
            _affinages++;
        }
        else _affinages = 0;

        if (_nv12?.Length != lc * hc * 3 / 2)
            _nv12 = new byte[lc * hc * 3 / 2];
        unsafe { fixed (byte* d = _precedente) VideoH264.BgraVersNv12((nint)d, l * 4, l, h, _nv12, lc, hc); }
        var conversion = chrono.ElapsedMilliseconds - capture;

        byte[]? donnees;
        bool estCle;
        try
        {
            donnees = _codeur.Coder(_nv12, cle, out estCle);
        }
        catch (InvalidOperationException)
        {
            // Le codeur tombe à l'usage : il est rayé, le suivant du classement prendra la relève.
            _enPanne.Add(_codeur.Nom);
            _codeur.Dispose();
            _codeur = null;
            return null;
        }
        var codage = chrono.ElapsedMilliseconds - capture - conversion;
        var nom = _codeur.Nom;
        Mesurer(codage);
        _zoneVideo = zone;
        (_largeur, _hauteur) = (l, h);
        if (donnees is null)
            return null;
        _complete = false;
        _cleDemandee = false;
        return AvecFleche(new(new Reponse
        {
            Ok = true, Largeur = plein.Largeur, Hauteur = plein.Hauteur, LargeurImage = l, HauteurImage = h,
            Vue = utilisee, Complete = estCle, Cle = estCle, Codec = "h264", PlageLimitee = true,
            TuilesVideo = estCle ? null : tuiles, Moniteurs = NombreMoniteurs(),
            CurseurX = curseur.X, CurseurY = curseur.Y, FormeCurseur = _x11.FormeCurseur(),
            Mesures = $"{capture},{conversion},{codage},{nom}" + (_raisonLenteur is { } lenteur ? " (" + lenteur.Replace(',', ' ') + ")" : ""),
        }, donnees), r, curseur);
    }

    /// <summary>Les premières images d'un codeur matériel sont chronométrées : une carte trop lente
    /// est rayée, et le codeur logiciel prend la suite à l'image suivante.</summary>
    private void Mesurer(long codage)
    {
        if (_codeur is not { Materiel: true } codeur || _lenteur || _essai.Count > PannesCarte.ImagesEssai)
            return;
        _essai.Add(codage);
        if (PannesCarte.Lenteur(_essai) is not { } message)
            return;
        _lenteur = true;
        _raisonLenteur = message;
        _enPanne.Add(codeur.Nom);
        PannesCarte.Noter(Environment.TickCount64);
        codeur.Dispose();
        _codeur = null;
    }

    /// <summary>La flèche envoyée à part, quand le poste la dessine lui-même : son image n'accompagne
    /// que le premier envoi d'une forme.</summary>
    private EcranTuiles.Resultat AvecFleche(EcranTuiles.Resultat resultat, Requete r, (double X, double Y) curseur)
    {
        if (!r.FlecheAPart)
            return resultat;
        var (serie, png, pointeX, pointeY) = _x11.FlecheAPart(_flecheConnue);
        if (png is not null)
            _flecheConnue = serie;
        _flecheEnvoyee = (serie, curseur);
        return resultat with
        {
            Entete = resultat.Entete with { FlecheId = serie, FlecheImage = png, FlechePointeX = pointeX, FlechePointeY = pointeY },
        };
    }
}
