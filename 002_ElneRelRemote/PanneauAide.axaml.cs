/*
 * Shows the remote-help page through which this PC can be reached by a technician. The constructor
 * checks whether help is available, shows the ID, and then wires one of two paths. When the
 * service holds the session, code choices go to DeciderService. Otherwise the panel reads the code
 * and last state from Aide, wraps most callbacks in Dispatcher.UIThread.Post, and hooks a
 * one-second timer to Seconde. Copy buttons put text on the clipboard and briefly show a check
 * mark, and the list of kept codes is rebuilt only when its signature changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>La page « Aide à distance » : ce PC se rend accessible à un technicien.</summary>
public partial class PanneauAide : UserControl
{
	/// <summary>
	/// The view gets the UTC and local clocks as delegates, so its time logic reads the clock only
	/// through them.
	/// </summary>
	private readonly AideVue _vue = new(() => DateTime.UtcNow, () => DateTime.Now);
	private readonly DispatcherTimer _code = new() { Interval = TimeSpan.FromSeconds(1) };
	private Action<string, Aide.Etat>? _surEtat;
	private Action<string>? _surAction;
	private Action<TransfertEtat>? _surTransfert;
	private Action? _surAccord;
	private Action<string, Conversations.Message>? _surMessage;
	private bool _minuteur;
	private bool _abonne;
	private bool _fluxAbonne;
	private bool _arretee;
	/// <summary>
	/// Signature of the kept-code list last drawn; setting it to null forces the next
	/// AfficherCodesGardes call to rebuild.
	/// </summary>
	private string? _gardesAffiches;
	/// <summary>
	/// Path data for a check mark, parsed by Geometry.Parse to replace a copy button's icon after a
	/// copy.
	/// </summary>
	private const string Coche = "M5 12 L10 17 L19 7";
	private readonly Dictionary<string, TextBlock> _phrases = new();
	private bool _etroit;
	private bool _bas;
	private bool _disposee;
	private const double HauteurLarge = 530;
	private bool _accordAffiche;
	private bool _demandeEnvoyee;
	private EtatAide _etat;
	private bool _lectureEnCours;
	private int _tic;
	private string? _techniciensAffiches;
	private bool _serviceAncien;
	private readonly Dictionary<long, (SelectableTextBlock, ProgressBar, string, long)> _transferts = new();

	public PanneauAide()
	{
		InitializeComponent();

		Separateur.Fin = Separateur_Fin;
		// Resetting the splitter stores 0 as the right-hand width and then lays the columns out
		// again.
		Separateur.Defaut = () => { Preferences.DroiteAide = 0; PoserColonnes(); };
		SizeChanged += (_, e) => Disposer(e.NewSize);
		// Subscriptions follow the control's presence in the visual tree, with Abonner on attach
		// and Desabonner on detach.
		AttachedToVisualTree += (_, _) => Abonner();
		DetachedFromVisualTree += (_, _) => Desabonner();

		bool disponible = Aide.Disponible;
		Disponible.IsVisible = Reglages.IsVisible = disponible;
		Indisponible.IsVisible = !disponible;
		TexteIndisponible.Text = Aide.Raison ?? "";
		// When help is unavailable only the reason is shown, and none of the handlers below are
		// wired.
		if (!disponible) return;

		TexteId.Text = Aide.Id() ?? "indisponible";
		TexteIdChange.Text = ChiffrementBout.IdChange() ?? "";
		// The changed-ID line stays hidden when ChiffrementBout.IdChange gives null or an empty
		// string.
		TexteIdChange.IsVisible = TexteIdChange.Text.Length > 0;
		NomPc.Text = "- " + Environment.MachineName;
		if (Aide.ParLeService)
		{
			Copie.Rendre(TexteEtat, TexteActivite);
			// Until the service answers, the status reads as waiting, which gives the grey dot.
			Poser("Lecture du service ElneRel...", Aide.Etat.Attente);
			ChoixDuree.Remplir(DureeAccord, RegleAccord.DureeParDefaut.Seconds);
			CaseAccord.IsCheckedChanged += (_, _) => ChangerAccord();
			DureeAccord.SelectionChanged += (_, _) => ChangerAccord();
			ChoixSansReponse.SelectionChanged += (_, _) => ChangerAccord();
			// In interface mode, action, transfer, technician-message and authorisation events are
			// wired here too, each dispatched to the UI thread.
			if (ModeClient.Interface)
			{
				_surAction = t => Dispatcher.UIThread.Post(() => NoterAction(t));
				SuivreTransferts();
				InterfaceClient.MessageTechnicien = t => Dispatcher.UIThread.Post(() => MessageTechnicien(t));
				InterfaceClient.Autoriser = t => Dispatcher.UIThread.InvokeAsync(() => AutoriserAsync(t));
			}
			DemarrerService();
			// Returning here keeps the local-mode wiring below from also running.
			return;
		}
		TexteCode.Text = Aide.Code;
		Copie.Rendre(TexteEtat, TexteActivite);
		// The status starts from the last state Aide recorded, so it is filled before any new
		// event arrives.
		Poser(Aide.Dernier.Texte, Aide.Dernier.État);
		_surEtat = (texte, etat) => Dispatcher.UIThread.Post(() => Poser(texte, etat));
		_surAction = t => Dispatcher.UIThread.Post(() => NoterAction(t));
		SuivreTransferts();
		InterfaceClient.MessageTechnicien = texte => Dispatcher.UIThread.Post(() => MessageTechnicien(texte));
		InterfaceClient.Autoriser = t => Dispatcher.UIThread.InvokeAsync(() => AutoriserAsync(t));
		AfficherAccord();
		_surAccord = () => Dispatcher.UIThread.Post(AfficherAccord);
		CaseAccord.IsCheckedChanged += (_, _) => ChangerAccord();
		DureeAccord.SelectionChanged += (_, _) => ChangerAccord();
		ChoixSansReponse.SelectionChanged += (_, _) => ChangerAccord();
		// Only messages flagged as coming from the technician are shown; others are ignored.
		_surMessage = (_, m) => { if (m.DuTechnicien) MessageTechnicien(m.Texte); };
		_code.Tick += (_, _) => Seconde();
		// Calling Seconde once fills the display before the first timer tick.
		Seconde();
		_minuteur = true;
		// Pressing Enter in the reply box acts like clicking the reply button.
		SaisieReponse.KeyDown += (_, e) => { if (e.Key == Key.Enter) Repondre_Click(this, new()); };
	}

	private void Poser(string texte, Aide.Etat etat)
	{
		TexteEtat.Text = texte;
		// Pret maps to the Vert brush and Probleme to Rouge; every other state uses GrisClair.
		Pastille.Fill = Avalonia.Application.Current!.FindResource(etat == Aide.Etat.Pret ? "Vert" : etat == Aide.Etat.Probleme ? "Rouge" : "GrisClair") as IBrush;
	}

	private void CopierId_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CopierAsync(TexteId.Text ?? "", BoutonCopierId);
	private void CopierCode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CopierAsync(TexteCode.Text ?? "", BoutonCopierCode);

	/// <summary>
	/// These overloads give pointer presses the same copy behaviour as clicks.
	/// </summary>
	private void CopierId_Click(object? sender, PointerPressedEventArgs e) => CopierAsync(TexteId.Text ?? "", BoutonCopierId);
	private void CopierCode_Click(object? sender, PointerPressedEventArgs e) => CopierAsync(TexteCode.Text ?? "", BoutonCopierCode);

	private static string DestinataireAide(string appartenance) => DemandeTelegram.DestinataireAffiche(appartenance);

	/// <summary>Le libellé du bouton de la conversation avec le technicien et son infobulle. La décision tient à
	/// <see cref="AideVue"/>.</summary>
	private void LibelleEnvoi(string appartenance, string code, bool bloque)
	{
		// Visibility is set first; when the view returns no label, the text, colour and tooltip
		// keep their previous values.
		BoutonEnvoyerTechnicien.IsVisible = AideVue.EnvoiVisible(code, bloque);
		var libelle = _vue.LibelleEnvoi(appartenance, code);
		if (libelle is null) return;
		TexteEnvoyerTechnicien.Text = libelle.Texte;
		// ClearValue drops the local colour, so the styled foreground applies again.
		if (libelle.Couleur is { } nom) TexteEnvoyerTechnicien.Foreground = Avalonia.Application.Current!.FindResource(nom) as IBrush;
		else TexteEnvoyerTechnicien.ClearValue(TextBlock.ForegroundProperty);
		ToolTip.SetTip(BoutonEnvoyerTechnicien, libelle.Infobulle);
	}

	private void CopierTout_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CopierAsync("ElneRel Remote - ID : " + TexteId.Text + " - Code : " + TexteCode.Text, BoutonCopierTout);

	/// <summary>Copie le texte dans le presse-papier et montre la confirmation un instant, le temps que l'œil l'attrape.</summary>
	private async System.Threading.Tasks.Task CopierAsync(string texte, Button bouton)
	{
		// Blank text, or a control with no top level or clipboard, copies nothing.
		if (texte.Trim().Length == 0 || TopLevel.GetTopLevel(this) is not { Clipboard: { } presse }) return;
		await presse.SetTextAsync(texte);
		// The copy-all button has its own icon; any other button gives feedback only if its
		// Content is a Path.
		if ((bouton == BoutonCopierTout ? IconeCopierTout : bouton.Content as Avalonia.Controls.Shapes.Path) is not { } icone) return;
		var avant = icone.Data;
		icone.Data = Geometry.Parse(Coche);
		if (bouton == BoutonCopierTout) TexteCopierTout.Text = "Copié";
		ToolTip.SetTip(bouton, "Copié");
		// After 2000 ms the icon and the copy-all text are restored, while the tooltip keeps
		// "Copié".
		await System.Threading.Tasks.Task.Delay(2000);
		icone.Data = avant;
		if (bouton == BoutonCopierTout) TexteCopierTout.Text = "Copier l'ID et le code";
	}

	private void AfficherCodesGardes()
	{
		// The current code and revoked codes are left out, so only other kept codes are listed.
		var gardes = AssistancePonctuelle.CodesGardes.Where(g => g.Code != AssistancePonctuelle.Code && !g.Revoque).ToList();
		var signature = AideVue.SignatureGardes(gardes.Select(g => (g.Code, g.Technicien, g.Fin)));
		// An unchanged signature means the same codes, technicians and end times, so the rebuild
		// is skipped.
		if (signature == _gardesAffiches) return;
		_gardesAffiches = signature;
		CodesGardes.Children.Clear();
		foreach (var garde in gardes)
		{
			var bouton = new Button { Content = "Révoquer", Classes = { "Lien" }, Padding = new(6, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
			// The code is copied into a local variable so that each Révoquer button revokes its
			// own code.
			var code = garde.Code;
			bouton.Click += (_, _) =>
			{
				AssistancePonctuelle.Revoquer(code);
				Noter($"{DateTime.Now:HH:mm}  Code {AssistancePonctuelle.Lisible(code)} révoqué");
				// Clearing the signature forces the list to be redrawn without the revoked code.
				_gardesAffiches = null;
				AfficherCodesGardes();
			};
			CodesGardes.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children =
			{
				new TextBlock { Text = AideVue.LigneGarde(code, garde.Technicien, garde.Fin, AssistancePonctuelle.Garde), FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Foreground = Avalonia.Application.Current!.FindResource("Gris") as IBrush, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 330 },
				bouton
			}});
		}
		// The block is hidden when no kept code remains.
		CodesGardes.IsVisible = gardes.Count > 0;
	}

	private void NouveauCode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// In service mode the service makes the change; the local code is not touched.
		if (Aide.ParLeService) { DeciderService("nouveau-code", "Nouveau code"); return; }
		// A new local code restarts the view's timing, and Seconde refreshes the display at once.
		Aide.NouveauCode(); _vue.Recommencer(); Seconde();
	}

	private async void ChoisirCode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window fenetre) return;
		var texte = await Dialogue.TexteAsync(fenetre, "Choisir mon code", "Votre code (6 chiffres). Il changera tout seul dans 15 minutes.", "");
		if (texte is null) return;
		if (Aide.ParLeService)
		{
			// Le service tient le code : c'est lui qui décide.
			var chiffres = new string(texte.Where(char.IsAsciiDigit).ToArray());
			if (chiffres.Length != 6 || AssistancePonctuelle.CodeTropSimple(chiffres))
			{
				await Dialogue.MessageAsync(fenetre, "Le code a 6 chiffres, sans suite ni répétition (pas 123456 ni 121212), par exemple 482 913.");
				return;
			}
			DeciderService("choisir-code", "Code choisi", chiffres);
			return;
		}
		// Le même contrôle que dans le service : un code facile à deviner ne part pas.
		if (!AssistancePonctuelle.DefinirCode(texte))
		{
			await Dialogue.MessageAsync(fenetre, "Le code a 6 chiffres, sans suite ni répétition (pas 123456 ni 121212), par exemple 482 913.");
			return;
		}
		// The code was accepted, so the view restarts its timing and the display refreshes.
		_vue.Recommencer(); Seconde();
	}
}
