/*
 * Holds the nested types of AnnuaireConcentrateur: a deconstructor for the private Vu record,
 * public result records for presentations, accounts on a PC and waiting PCs, and an adapter
 * implementing MigrationsCles.ICarnet. The adapter answers key-migration queries by reading the
 * directory's private _vus entries while holding its _verrou lock.
 */
using ElneRel.Protocole;

namespace ElneRel.Relais;

public sealed partial class AnnuaireConcentrateur
{
    private sealed partial record Vu
    {
        /// <summary>
        /// Copies all 23 properties into out parameters in this fixed order, so a positional
        /// pattern or deconstructing declaration must list all 23 in the same order.
        /// </summary>
        public void Deconstruct(out DateTime Premier, out DateTime Dernier, out string? Nom, out string? Dossier, out string? Notes,
            out string? Entreprise, out string? Id, out string? Machine, out bool Ponctuel, out string? Cle, out bool ARanger,
            out AnnuaireConcentrateur.DemandePc? Demande, out bool Retenu, out IReadOnlyList<AnnuaireConcentrateur.DemandePc> Externes,
            out string? Accord, out DateTime? Occupe, out string? AccordAdmin, out DateTime? Libere, out string? AncienId,
            out DateTime? IdChange, out bool Detachee, out bool CleUtilisateur, out bool TransfertFait)
        {
            (Premier, Dernier, Nom, Dossier, Notes, Entreprise) = (this.Premier, this.Dernier, this.Nom, this.Dossier, this.Notes, this.Entreprise);
            (Id, Machine, Ponctuel, Cle, ARanger, Demande) = (this.Id, this.Machine, this.Ponctuel, this.Cle, this.ARanger, this.Demande);
            (Retenu, Externes, Accord, Occupe, AccordAdmin, Libere) = (this.Retenu, this.Externes, this.Accord, this.Occupe, this.AccordAdmin, this.Libere);
            (AncienId, IdChange, Detachee, CleUtilisateur, TransfertFait) = (this.AncienId, this.IdChange, this.Detachee, this.CleUtilisateur, this.TransfertFait);
        }
    }

    public sealed record Presentation(string Fiche, string? Refus = null, bool Inscrit = false, string? Soupcon = null, string? Appartenance = null);

    public sealed record CompteAuPc(string Login, string Nom, string? Entreprise, bool Controler, string Raison, IReadOnlyList<Comptes.Acces> Acces, string? Avatar = null);
    /// <summary>
    /// Unless given, ARanger is true and Externe is false.
    /// </summary>
    public sealed record PcEnAttente(string Fiche, string Id, string? Machine, DateTime Premier, DateTime Dernier,
        bool Connecte, AnnuaireConcentrateur.DemandePc? Demande = null, bool ARanger = true, bool Externe = false, string? Nom = null);
    private sealed class LectureCarnet(AnnuaireConcentrateur a) : MigrationsCles.ICarnet
    {
        public string? Cle(string id) => a.ClePcParId(id);
        public bool Deplacee(string ancienId, string nouvelId)
        {
            // True when any seen entry already carries the new id and records the old id as its
            // AncienId.
            lock (a._verrou) return a._vus.Values.Any(v => v.Id == nouvelId && v.AncienId == ancienId);
        }
        public bool CleUtilisateur(string id)
        {
            lock (a._verrou)
            {
                // Only the first entry with this id is checked; with no match, v is null and the
                // pattern below gives false.
                var v = a._vus.Values.FirstOrDefault(x => x.Id == id);
                // True only if the user-key flag is set and the transfer is not yet marked done.
                return v is { CleUtilisateur: true, TransfertFait: false };
            }
        }
    }
}
