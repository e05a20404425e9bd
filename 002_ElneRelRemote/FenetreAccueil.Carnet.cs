using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Threading;
using ElneRel.Relais;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRel.Remote;

public partial class FenetreAccueil : Window
{
  async Task OuvrirAsync(Ordinateur o)
  {
    // Un ordinateur par ID : sans autorisation gardée, on demande à la personne le code qui s'affiche sur son PC.
    if (o.ParId)
    {
      string libelle = "Code donné par la personne (6 chiffres)";
      var mémorisé = AssistancePonctuelle.CodePour(o.Client);
      if (mémorisé is not null)
      {
        // Le PC a gardé l'autorisation de ce technicien : on ne redemande pas le code. S'il l'a
        // oubliée (« Oublier » sur son PC), il renvoie le refus et on repasse au code qui s'affiche.
        try
        {
          await JoindreAsync(o.Client, o.Titre);
          TexteEtat.Text = "";
          JournalSessions.Noter(o.Titre);
          FenetreControle.Ouvrir(new Ordinateur(o.Client) { ParId = true, Connecte = true, Nom = o.Titre });
          return;
        }
        catch (Exception ex) when (AssistancePonctuelle.CodeRefuse(ex.Message))
        {
          AssistancePonctuelle.OublierCode(o.Client);
          TexteEtat.Text = "";
          libelle = ex.Message + "\n\nNouveau code donné par la personne (6 chiffres)";
        }
        catch (Exception ex)
        {
          TexteEtat.Text = "";
          await Dialogue.MessageAsync(this, ex.Message, Icone.Info);
          return;
        }
      }
      var code = await Dialogue.CodeAsync(this, "Se connecter à " + o.Titre, libelle, o.Client, mémorisé);
      if (code is null || code.Length == 0)
      {
        return;
      }
      SaisieId.Text = AssistancePonctuelle.Lisible(o.Client);
      SaisieCode.Text = code;
      await ConnecterCodeAsync(o.Client, o.Titre, code);
      return;
    }
    // Un ordinateur pas encore joint : on se connecte d'abord.
    if (!o.Connecte)
    {
      try
      {
        await JoindreAsync(o.Client, o.Titre);
        o.Connecte = true;
      }
      catch (Exception ex)
      {
        TexteEtat.Text = "";
        await Dialogue.MessageAsync(this, FenetreControle.Refus(ex) ? ex.Message : o.Titre + " n'est pas en ligne (" + ex.Message + ").", Icone.Info);
        return;
      }
      TexteEtat.Text = "";
    }
    JournalSessions.Noter(o.Titre);
    FenetreControle.Ouvrir(o);
  }

  /// <summary>
  /// Joindre le PC en attendant l'accord de la personne : trois essais de 3, 6 puis 9 s.
  /// </summary>
  async Task JoindreAsync(string client, string titre)
  {
    using var annuler = new CancellationTokenSource();
    _annulerJoindre = annuler;
    Exception? échec = null;
    int essai = 0;
    bool accord = false;
    void AttenduEn(string id, TimeSpan reste) => Dispatcher.UIThread.Post(() => MontrerCarteAccord(titre, reste));
    void RépondreEn(string id, bool acceptée, string message) => Dispatcher.UIThread.Post(() => FinirCarteAccord(acceptée, message));
    ChiffrementBout.AttenteAccord += AttenduEn;
    ChiffrementBout.FinAccord += RépondreEn;
    try
    {
      foreach (var secondes in new[] { 3, 6, 9 })
      {
        essai++;
        TexteEtat.Text = $"connexion à {titre} (essai {essai} sur 3)...";
        try
        {
          var liaison = await AttenteConnexion.OuvrirAsync(client, TimeSpan.FromSeconds(secondes), MargeAccord,
              jeton => LiaisonConsole.ConnecterPourMoiAttendantAccordAsync(Hote, Serveur.Port, client, jeton),
              annuler.Token, () => accord = true);
          // La liaison tient l'accord de la personne le temps que la fenêtre de contrôle ouvre les siennes :
          // le PC ne le redemande pas à un technicien encore connecté.
          _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => liaison.DisposeAsync().AsTask(), TaskScheduler.Default);
          return;
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException or SocketException
                                     || ex.Message.Contains("absent", StringComparison.OrdinalIgnoreCase))
        {
          if (annuler.IsCancellationRequested)
          {
            throw new OperationCanceledException("connexion annulée");
          }
          // L'accord a été demandé puis rien : un nouvel essai n'y changerait rien.
          if (accord)
          {
            throw ex is OperationCanceledException ? new TimeoutException("le PC n'a pas ouvert la liaison à la fin du compte à rebours") : ex;
          }
          échec = ex is OperationCanceledException ? new TimeoutException($"pas de réponse en {secondes} s") : ex;
        }
      }
      throw échec!;
    }
    finally
    {
      ChiffrementBout.AttenteAccord -= AttenduEn;
      ChiffrementBout.FinAccord -= RépondreEn;
      _annulerJoindre = null;
      // Sur un refus la carte reste la réponse du PC ; sinon elle disparaît avec l'essai.
      if (!_carte.Refus)
      {
        CarteAccord.IsVisible = false;
        _minuterieCarte.Stop();
      }
    }
  }

  /// <summary>
  /// Afficher la carte d'attente de l'accord de la personne, avec le temps qui reste.
  /// </summary>
  void MontrerCarteAccord(string titre, TimeSpan reste)
  {
    var première = !CarteAccord.IsVisible || _carte.Refus;
    _carte.Recevoir(reste, première);
    if (première)
    {
      TitreCarteAccord.Text = "En attente de l'accord de la personne";
      DetailCarteAccord.Text = "La personne voit une fenêtre et peut accepter, refuser ou reporter. La liaison fonctionne : rien ne passe avant sa réponse.";
      BoutonCarteAccord.Content = "Annuler";
      ResteCarteAccord.IsVisible = BarreCarteAccord.IsVisible = true;
      CarteAccord.IsVisible = true;
    }
    PcCarteAccord.Text = titre;
    AvancerCarteAccord();
    _minuterieCarte.Start();
  }

  void AvancerCarteAccord()
  {
    ResteCarteAccord.Text = _carte.TexteReste;
    BarreCarteAccord.Value = _carte.Barre;
  }

  void FinirCarteAccord(bool acceptée, string message)
  {
    _minuterieCarte.Stop();
    ResteCarteAccord.IsVisible = BarreCarteAccord.IsVisible = false;
    if (acceptée)
    {
      TitreCarteAccord.Text = "Acceptée par la personne";
      DetailCarteAccord.Text = "Ouverture de l'écran…";
      DispatcherTimer.RunOnce(() => CarteAccord.IsVisible = _carte.Refus, TimeSpan.FromSeconds(2));
      return;
    }
    (TitreCarteAccord.Text, DetailCarteAccord.Text) = _carte.Refuser(message);
    BoutonCarteAccord.Content = "Fermer";
    CarteAccord.IsVisible = true;
  }

  void CarteAccord_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    _annulerJoindre?.Cancel();
    _carte.Fermer();
    _minuterieCarte.Stop();
    CarteAccord.IsVisible = false;
  }

  /// <summary>
  /// Une fois connecté, le technicien voit aussi les ordinateurs déjà autorisés par ID dont
  /// l'autorisation court encore : il peut y revenir sans redemander le code.
  /// </summary>
  async Task AfficherRecentsAsync(bool forcer = false)
  {
    if (ConnexionTechnicien.Technicien is null || !PageConnexion.IsVisible)
    {
      PanneauRecents.IsVisible = false;
      return;
    }
    // Relu au plus toutes les 30 s, sauf à la demande.
    if (!forcer && DateTime.UtcNow - _recentsLus < TimeSpan.FromSeconds(30))
    {
      return;
    }
    _recentsLus = DateTime.UtcNow;
    using var délai = new CancellationTokenSource(TimeSpan.FromSeconds(10));
    var fiches = await ConnexionTechnicien.RecentsCodeAsync(délai.Token);
    ListeRecents.Children.Clear();
    foreach (var r in fiches)
    {
      Prevenir(r.Id, r.Nom, r.Occupe, r.Libere);
    }
    foreach (var r in fiches.Where(r => r.Fin > DateTime.UtcNow))
    {
      var encore = r.Fin - DateTime.UtcNow;
      var ligne = new Button { Classes = { "Fantome" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 7) };
      ligne.Content = new StackPanel { Children =
      {
        new TextBlock { Text = r.Nom, FontWeight = Avalonia.Media.FontWeight.SemiBold },
        new TextBlock { Text = $"ID {AssistancePonctuelle.Lisible(r.Id)} · encore {(int)encore.TotalHours} h {encore.Minutes:00}", Classes = { "Aide" } },
      } };
      ToolTip.SetTip(ligne, "Rouvrir ce PC sans redemander le code (il a gardé l'autorisation du code donné)");
      ligne.Click += async (_, _) => await ReprendreRecentAsync(r);
      ListeRecents.Children.Add(ligne);
    }
    PanneauRecents.IsVisible = ListeRecents.Children.Count > 0;
  }

  // ID, codes et technicien règlent les connexions de ce PC.
  void SuivreContactsId()
  {
    var contacts = ContactsId.Lire();
    _ordinateurs.RemoveAll(o => o.ParId && !contacts.Any(c => c.Id == o.Client)
        && !_recentsParId.Any(f => f.IdParCode() == o.Client));
    foreach (var c in contacts)
    {
      var o = _ordinateurs.FirstOrDefault(x => x.ParId && x.Client == c.Id)
          ?? new Ordinateur(c.Id) { ParId = true, Id = c.Id };
      if (!_ordinateurs.Contains(o))
      {
        _ordinateurs.Add(o);
      }
      o.Nom = c.Nom;
      o.Dossier = c.Dossier ?? "Par ID";
      o.Notes = c.Notes;
      o.EnAttente = c.EnAttente;
    }
    // Les PC récents par ID qui ne sont pas dans les contacts se voient aussi.
    foreach (var f in _recentsParId.Where(f => !contacts.Any(c => c.Id == f.IdParCode())))
    {
      var id = f.IdParCode();
      var o = _ordinateurs.FirstOrDefault(x => x.ParId && x.Client == id)
          ?? new Ordinateur(id) { ParId = true, Id = id };
      if (!_ordinateurs.Contains(o))
      {
        _ordinateurs.Add(o);
      }
      o.Nom = f.Nom;
      o.Machine = f.Machine ?? o.Machine;
      o.Dossier = f.Dossier;
      o.Connecte = f.Connecte;
    }
    Ranger();
  }

  async void NouveauContact_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    var champs = await Dialogue.DemanderAsync(this, "Ajouter un ordinateur par son ID",
        [("ID de l'ordinateur", SaisieId.Text ?? ""), ("Nom", ""), ("Dossier", "")],
        ("Dossier", Dossiers()));
    if (champs is null)
    {
      return;
    }
    var id = AssistancePonctuelle.Normaliser(champs["ID de l'ordinateur"]);
    if (id is null)
    {
      await Dialogue.MessageAsync(this, "L'ID a 9 chiffres.", Icone.Info);
      return;
    }
    var nom = champs["Nom"];
    ContactsId.Ecrire(id, new ContactsId.Contact(id,
        nom.Length > 0 ? nom : "ID " + AssistancePonctuelle.Lisible(id),
        champs["Dossier"].Length > 0 ? champs["Dossier"] : null, null, false));
    SuivreContactsId();
    OngletOrdinateurs.IsChecked = true;
  }

  async void Controler_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    ErreurControle.Text = "";
    var id = AssistancePonctuelle.Normaliser(SaisieId.Text);
    if (id is null)
    {
      ErreurControle.Text = "L'ID a 9 chiffres.";
      return;
    }
    if (id == CePc.Id)
    {
      ErreurControle.Text = "C'est ce PC : on ne se contrôle pas soi-même. Entrez l'ID de l'autre ordinateur.";
      return;
    }
    await ConnecterCodeAsync(id, "ID " + AssistancePonctuelle.Lisible(id), SaisieCode.Text ?? "");
  }

  /// <summary>
  /// Coller ce qu'un autre outil a copié : un ID suivi d'un code remplit les deux champs,
  /// pour éviter de retaper 15 chiffres.
  /// </summary>
  async void CollerIdCode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    string? texte = Clipboard is { } presse ? await presse.TryGetTextAsync() : null;
    if (!Remplir(texte))
    {
      ErreurControle.Text = "Le presse-papiers ne contient pas un ID (9 chiffres) suivi d'un code (6 chiffres).";
    }
  }

  /// <summary>
  /// Coller dans un champ : un ID suivi d'un code remplit les deux champs ; sinon le texte
  /// est collé tel quel.
  /// </summary>
  async void CollerDansChamp(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (sender is not TextBox champ)
    {
      return;
    }
    e.Handled = true;
    string texte = Clipboard is { } presse ? await presse.TryGetTextAsync() ?? "" : "";
    if (!Remplir(texte))
    {
      // Le presse-papiers n'est pas un combiné ID + code : on le colle tel quel.
      champ.SelectedText = texte.Trim();
    }
  }

  /// <summary>
  /// Remplir l'ID et le code d'un texte qui les contient, puis lancer le contrôle ; sinon false.
  /// </summary>
  bool Remplir(string? texte)
  {
    if (AccueilVue.IdEtCode(texte) is not (var id, var code))
    {
      return false;
    }
    SaisieId.Text = AssistancePonctuelle.Lisible(id);
    SaisieCode.Text = AssistancePonctuelle.Lisible(code);
    ErreurControle.Text = "";
    Controler_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
    return true;
  }

  void AnnulerProprietes(Ordinateur o)
  {
    ProprieteNom.Text = o.Nom ?? "";
    ProprieteDossier.Remplir(Dossiers(), o.Dossier);
    ProprieteNotes.Text = o.Notes ?? "";
    ProprietePc.Text = "Nom Windows : " + (o.Machine ?? o.Client)
        + (o.Id is { } lisible ? " · ID " + AssistancePonctuelle.Lisible(lisible) : "")
        + (o.IdChange is { } depuis ? "\n" + depuis : "")
        + "\nDans l'annuaire : " + o.Client
        + (o.ParId ? "" : "\nNom et dossier pour vous seul ; dans l'entreprise : "
            + ((o.Personnel ? o.NomEntreprise : o.Nom) ?? o.Machine ?? o.Client) + ", "
            + ((o.Personnel ? o.DossierEntreprise : o.Dossier) ?? "sans dossier"));
    ErreurProprietes.Text = "";
  }

  async Task ModifierAsync(Ordinateur o, string? nom, string? dossier, string? notes, bool oublier = false)
  {
    // Un ID : le nom est d'abord envoyé, puis la fiche est écrite dans les contacts locaux.
    if (o.ParId)
    {
      // Si le serveur n'est pas joignable, l'enregistrement local se fait quand même.
      if (!oublier && (nom != o.Nom || dossier != o.Dossier))
      {
        try
        {
          await LiaisonConsole.NommerPourMoiAsync(Hote, Serveur.Port, o.Client, nom, dossier, CancellationToken.None);
        }
        catch (Exception)
        {
        }
      }
      ContactsId.Ecrire(o.Client, oublier ? null : new ContactsId.Contact(o.Client, nom ?? o.Titre, dossier, notes, false));
      if (oublier)
      {
        _ordinateurs.Remove(o);
      }
      SuivreContactsId();
      Ranger();
      return;
    }
    // Sur un PC personnel, le nom et le dossier de l'entreprise restent ceux de l'entreprise.
    string? nomEntreprise = o.Personnel ? o.NomEntreprise : o.Nom;
    string? dossierEntreprise = o.Personnel ? o.DossierEntreprise : o.Dossier;
    if (oublier)
    {
      await LiaisonConsole.ModifierFicheAsync(
          Hote, Serveur.Port, o.Client, nomEntreprise, dossierEntreprise, o.Notes, true, CancellationToken.None);
      _ordinateurs.Remove(o);
    }
    else
    {
      if (nom != o.Nom || dossier != o.Dossier)
      {
        await LiaisonConsole.NommerPourMoiAsync(Hote, Serveur.Port, o.Client, nom, dossier, CancellationToken.None);
      }
      if (notes != o.Notes)
      {
        await LiaisonConsole.ModifierFicheAsync(
            Hote, Serveur.Port, o.Client, nomEntreprise, dossierEntreprise, notes, false, CancellationToken.None);
      }
    }
    o.Nom = nom;
    o.Dossier = dossier;
    o.Notes = notes;
    _vue.Oublier();
    await RafraichirAsync();
  }

  void Liste_Menu(object? sender, ContextRequestedEventArgs e)
  {
    if ((e.Source as Control)?.DataContext is not Ordinateur o)
    {
      return;
    }
    Liste.SelectedItem = o;
    MenuOrdinateur(o).ShowAt(Liste, true);
    e.Handled = true;
  }

  void MenuLigne_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (sender is Button b && b.Tag is Ordinateur o)
    {
      Liste.SelectedItem = o;
      MenuOrdinateur(o).ShowAt(b);
    }
  }

  /// <summary>Menu d'un ordinateur du carnet : se connecter, renommer, propriétés, qui a accès, oublier.</summary>
  MenuFlyout MenuOrdinateur(Ordinateur o)
  {
    var menu = new MenuFlyout();
    var connecter = new MenuItem { Header = "Se connecter" };
    connecter.Click += async (_, _) => await OuvrirAsync(o);
    var renommer = new MenuItem { Header = "Renommer" };
    renommer.Click += async (_, _) =>
    {
      if (await Dialogue.TexteAsync(this, "Renommer", "Nom", o.Titre) is not { Length: > 0 } nom) return;
      try { await ModifierAsync(o, nom, o.Dossier, o.Notes); Rafraichir(o); }
      catch (Exception ex) { await Dialogue.MessageAsync(this, "Nom non changé : " + ex.Message, Icone.Info); }
    };
    var proprietes = new MenuItem { Header = "Dossier et notes" };
    proprietes.Click += (_, _) => Proprietes.IsExpanded = true;
    var oublier = new MenuItem { Header = "Oublier" };
    oublier.Click += async (_, _) =>
    {
      if (!await Dialogue.ConfirmerAsync(this, "Retirer " + o.Titre + " du carnet ?", "Oublier", "Annuler", Icone.Avertissement, "Oublier")) return;
      try { await ModifierAsync(o, o.Nom, o.Dossier, o.Notes, oublier: true); }
      catch (Exception ex) { await Dialogue.MessageAsync(this, "Non retiré : " + ex.Message, Icone.Info); }
    };
    menu.Items.Add(connecter);
    menu.Items.Add(renommer);
    menu.Items.Add(proprietes);
    // Qui a accès : réservé par le serveur aux administrateurs de l'entreprise du PC (pc-acces).
    if (!o.ParId)
    {
      var acces = new MenuItem { Header = "Qui a accès…" };
      acces.Click += (_, _) => new FenetreAcces(o).Show(this);
      menu.Items.Add(acces);
    }
    menu.Items.Add(new Separator());
    menu.Items.Add(oublier);
    return menu;
  }

  // Les dossiers existants, à choisir plutôt qu'à retaper.
  List<string> Dossiers()
      => _ordinateurs.Select(o => o.Dossier).OfType<string>().Where(d => d.Trim().Length > 0)
      .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

  void Rafraichir(Ordinateur o)
  {
    if (o == _choix)
    {
      TitreChoix.Text = o.Titre;
      AnnulerProprietes(o);
    }
  }

  // Proposer la mise à jour trouvée, sauf si cette version a été refusée.
  void ProposerSiPrete()
  {
    if (MiseAJourFond.Visee is { } v && v.Sha256 != _versionRefusee
        && MiseAJourFond.PeutSeProposer(this))
    {
      CarteVersionAsync(v);
    }
  }
}
