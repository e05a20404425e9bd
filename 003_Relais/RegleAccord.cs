using System.Globalization;

namespace ElneRel.Relais;

/// <summary>La règle de l'accord de la personne avant chaque connexion : le réglage de ce PC, les durées
/// proposées, et le refus en cours.</summary>
public static class RegleAccord
{
    public static readonly TimeSpan DureeParDefaut = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DureeMax = TimeSpan.FromMinutes(5);
    private static readonly int[] Proposees = [15, 30, 60, 120, 300];

    /// <summary>Le réglage de ce PC.</summary>
    public static AccordPc Pc { get; private set; } = new(null);

    /// <summary>Relit le réglage de ce PC depuis son fichier.</summary>
    public static void ChargerPc() => Pc = new AccordPc(Path.Combine(ModeSupport.DossierDonnees, "accord.txt"));

    /// <summary>Les durées proposées, avec la durée courante si elle n'en fait pas partie.</summary>
    public static IReadOnlyList<int> Durees(int secondes)
    {
        var courante = Math.Clamp(secondes, 0, (int)DureeMax.TotalSeconds);
        return Proposees.Contains(courante) ? Proposees : [.. Proposees.Append(courante).Order()];
    }

    public static string LibelleDuree(int secondes) => secondes < 60
        ? secondes.ToString(CultureInfo.InvariantCulture) + " s"
        : (secondes / 60).ToString(CultureInfo.InvariantCulture) + " min" + (secondes % 60 > 0 ? $" {secondes % 60} s" : "");

    /// <summary>Un technicien refusé peut revenir quand la personne a levé le refus après son dernier essai,
    /// ou quand le refus « occupé » qu'elle a donné est échu.</summary>
    public static bool PeutRevenir(DateTime dernier, DateTime? occupeJusqua, DateTime? libere, DateTime maintenant)
        => libere is { } l && l > dernier || occupeJusqua is { } o && o <= maintenant;

    /// <summary>Le réglage tenu sur disque et le refus en cours.</summary>
    public sealed class AccordPc(string? fichier)
    {
        private readonly Lock _verrou = new();
        private ReglageAccord? _courant = fichier is not null && File.Exists(fichier) ? ReglageAccord.Lire(File.ReadAllText(fichier).Trim()) : null;

        public event Action? Change;

        public ReglageAccord Courant { get { lock (_verrou) return _courant ?? ReglageAccord.Defaut; } }

        /// <summary>Fin du refus « pas maintenant » en cours.</summary>
        public DateTime? RefusJusqua { get; private set; }

        /// <summary>Quand la personne a levé son dernier refus.</summary>
        public DateTime? Libere { get; private set; }

        /// <summary>Note un refus jusqu'à l'heure donnée.</summary>
        public void Refuser(DateTime jusqua) { RefusJusqua = jusqua; Change?.Invoke(); }

        public void Lever()
        {
            RefusJusqua = null;
            Libere = DateTime.UtcNow;
            Change?.Invoke();
        }

        /// <summary>Applique un réglage plus récent que le courant ; faux s'il ne change rien.</summary>
        public bool Appliquer(ReglageAccord reglage)
        {
            lock (_verrou)
            {
                if (_courant is { } c && c.Heure > reglage.Heure || _courant == reglage) return false;
                _courant = reglage;
                if (fichier is not null)
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
                        File.WriteAllText(fichier, reglage.Ecrire());
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            Change?.Invoke();
            return true;
        }
    }
}
