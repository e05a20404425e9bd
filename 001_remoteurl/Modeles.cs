/*
 * Holds one relay PC entry for display and raises change notifications so a bound view can refresh
 * its derived texts. Setters with a backing field go through Poser. When a value really changes,
 * Poser raises that property plus Titre, Detail and IdDiscret, then calls the overridable Changees
 * hook. Accord, Notes, NomEntreprise, IdChange and DossierEntreprise raise nothing, so changing
 * only them leaves Detail stale.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>Un PC du relais tel que le carnet le retient</summary>
public class PcCarnet : INotifyPropertyChanged
{
    private string? _nom;
    private string? _dossier;
    private string? _machine;
    private string? _id;
    private string? _vu;
    private bool _connecte;
    private DateTime? _occupe;
    private bool _personnel;
    private bool _enAttente;
    public event PropertyChangedEventHandler? PropertyChanged;
    public PcCarnet(string client) => Client = client;
    public string Client { get; }
    public bool ParId { get; init; }
    public string? Nom { get => _nom; set => Poser(ref _nom, value); }
    public string? Dossier { get => _dossier; set => Poser(ref _dossier, value); }
    public string? Machine { get => _machine; set => Poser(ref _machine, value); }
    public string? Id { get => _id; set => Poser(ref _id, value); }
    public string? VuLe { get => _vu; set => Poser(ref _vu, value); }
    public bool Connecte { get => _connecte; set => Poser(ref _connecte, value); }
    public DateTime? Occupe { get => _occupe; set => Poser(ref _occupe, value); }
    public string? Accord { get; set; }
    public string? Notes { get; set; }
    public bool Personnel { get => _personnel; set => Poser(ref _personnel, value); }
    public string? NomEntreprise { get; set; }
    public string? IdChange { get; set; }
    public string? DossierEntreprise { get; set; }
    public bool EnAttente { get => _enAttente; set => Poser(ref _enAttente, value); }
    /// <summary>
    /// Falls back from a blank or whitespace Nom to Machine, then to Client.
    /// </summary>
    public string Titre => string.IsNullOrWhiteSpace(Nom) ? Machine ?? Client : Nom;
    public string DossierAffiche => !string.IsNullOrWhiteSpace(Dossier) ? Dossier : "Sans dossier";
    // Sans machine, la partie de l'identifiant avant le séparateur, sinon l'identifiant entier
    private string MachineAffichee => Machine is { } m ? m
        : Client.IndexOf('~') is { } i and > 0 ? Client[..i] : Client;
    /// <summary>
    /// Null for entries listed by ID or without an Id.
    /// </summary>
    public string? IdDiscret => !ParId && Id is not null ? " · ID " + TextesCommuns.Lisible(Id) : null;
    // Une occupation échue ne s'affiche plus
    private string OccupeTexte => Occupe is { } jusqu && jusqu > DateTime.UtcNow
        ? $"occupé jusqu'à {jusqu.ToLocalTime():H' h 'mm} · " : "";
    /// <summary>
    /// Example: Nom "Bureau", Machine null, Client "poste~42", offline, never seen, not Personnel
    /// gives "hors ligne · poste". For Personnel entries, the company name and machine label are
    /// shown only if they are non-blank, not duplicated and different from Titre.
    /// </summary>
    public string Detail => ParId ? OccupeTexte + "ID " + TextesCommuns.Lisible(Client) + (EnAttente ? " · l'administrateur du PC décide" : "")
        : OccupeTexte + (Connecte ? "en ligne" : VuLe is null ? "hors ligne" : $"absent depuis {VuLe}")
        + (Personnel ? new[] { NomEntreprise, MachineAffichee }.Where(t => !string.IsNullOrWhiteSpace(t) && t != Titre).Distinct()
            .Select(t => " · " + t).Aggregate("", (a, t) => a + t)
          : Titre != MachineAffichee ? " · " + MachineAffichee : "");
    public override string ToString() => Titre + " (" + Client + ")";
    /// <summary>
    /// Runs after the notifications of each effective change, so an override sees the new value.
    /// </summary>
    protected virtual void Changees() { }
    protected void Dire(string nom) => PropertyChanged?.Invoke(this, new(nom));
    /// <summary>
    /// Equals skips the events when the value is unchanged. The name comes from CallerMemberName,
    /// so only property setters should call this.
    /// </summary>
    private void Poser<T>(ref T champ, T valeur, [CallerMemberName] string nom = null!)
    {
        if (Equals(champ, valeur)) return;
        champ = valeur;
        Dire(nom);
        Dire(nameof(Titre));
        Dire(nameof(Detail));
        Dire(nameof(IdDiscret));
        Changees();
    }
}
