using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;
using SkiaSharp;

namespace ElneRel.Remote;

/// <summary>
/// Fenêtre de contrôle à distance.
/// </summary>
public partial class FenetreControle : Window
{
	private void Arreter()
	{
		if (_confidentialite)
		{
			// Le client retrouve son écran.
			_ = ConfidentialiteAsync(false);
		}
		ArreterEnregistrementAsync();
		// Le dessin envoyé au client est retiré tout de suite.
		if (_dessinEnvoye)
		{
			EnvoyerDessin(new Requete { Op = "dessin", Action = "effacer" });
		}
		// Tout de suite : un nouvel appel peut venir d'arriver pendant que cette session s'arrête.
		Ouvertes.Remove(_ordinateur.Client);
		SessionsParIdChange?.Invoke();
		_fin.Cancel();
		_entrees.Writer.TryComplete();
	}

	private void Fin_Click(object? sender, RoutedEventArgs e) => Close();

	private void Statistiques_Change(object? sender, RoutedEventArgs e)
	{
		if (CadreEtat is null)
		{
			return;
		}
		_statistiques = CaseStatistiques.IsChecked == true;
		Preferences.Statistiques = _statistiques;
		CadreEtat.IsVisible = _statistiques || DateTime.UtcNow < _messageJusqua;
	}

	private void Alerter(string message)
	{
		_alerte = message;
		_alerteJusqua = DateTime.UtcNow.AddSeconds(6);
		TexteEtat.Text = message;
	}

	/// <summary>
	/// Une liaison vers le relais. Si un nouveau code est déjà demandé, on l'attend d'abord ;
	/// un code refusé fait demander un nouveau code, et la liaison est rouverte avec lui.
	/// </summary>
	private async Task<LiaisonConsole> OuvrirLiaisonAsync(
		CancellationToken jeton, int essais = 12, string? usage = null)
	{
		for (; ; )
		{
			Task<bool>? attente = _demandeCode;
			if (attente is not null && !await attente.WaitAsync(jeton))
			{
				throw new InvalidOperationException("code refusé : aucun nouveau code donné");
			}
			string essaye = AssistancePonctuelle.CodePour(_ordinateur.Client);
			try
			{
				return await LiaisonConsole.OuvrirAsync(Hote, Serveur.Port, jeton,
					essais, true, _ordinateur.Client, usage);
			}
			// La session terminée par le PC ne redemande plus de code : la liaison échoue.
			catch (InvalidOperationException e)
				when (_ordinateur.ParId && Volatile.Read(in _finClient) == 0 && AssistancePonctuelle.CodeRefuse(e.Message))
			{
				if (!await NouveauCodeAsync(essaye, e.Message).WaitAsync(jeton))
				{
					throw;
				}
				// On rouvre avec le code qui vient d'être donné.
			}
		}
	}

	// Déplacement et agrandissement par un appui dans l'en-tête.
	private void Barre_Appui(object? sender, PointerPressedEventArgs e)
	{
		// Un appui sur un bouton de réglage n'est pas une amorce de déplacement.
		if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) is not null)
		{
			return;
		}
		if (e.Source is Visual t && t.FindAncestorOfType<ToggleButton>(true) is not null)
		{
			return;
		}
		if (_pleinEcran || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			return;
		}
		if (e.ClickCount == 2)
		{
			Agrandir_Click(this, e);
		}
		else
		{
			BeginMoveDrag(e);
		}
	}

	// -------- Session --------
	private void Languette_Click(object? sender, RoutedEventArgs e)
	{
		CadreBarre.IsVisible = !CadreBarre.IsVisible;
		IconeLanguette.Data = Geometry.Parse(CadreBarre.IsVisible
			? "M7 14 L12 9 L17 14"
			: "M7 10 L12 15 L17 10");
		ToolTip.SetTip(Languette, CadreBarre.IsVisible
			? "Replier la barre" : "Afficher la barre");
		// Le focus revient à l'image : le contrôle à distance continue.
		CadreImage.Focus();
	}

	private void PleinEcran_Click(object? sender, RoutedEventArgs e) => BasculerPleinEcran();

	private void BasculerPleinEcran()
	{
		_pleinEcran = !_pleinEcran;
		if (_pleinEcran)
		{
			_etatAvant = WindowState;
			WindowState = WindowState.FullScreen;
			CadreBarre.IsVisible = false;
			Languette.IsVisible = false;
		}
		else
		{
			WindowState = _etatAvant;
			CadreBarre.IsVisible = true;
			Languette.IsVisible = true;
		}
		IconePleinEcran.Data = Geometry.Parse(_pleinEcran
			? "M9 4 V9 H4 M20 9 H15 V4 M15 20 V15 H20 M4 15 H9 V20"
			: "M4 9 V4 H9 M15 4 H20 V9 M20 15 V20 H15 M9 20 H4 V15");
		ToolTip.SetTip(BoutonPleinEcran, _pleinEcran
			? "Quitter le plein écran (F11)" : "Plein écran (F11)");
		// Comme pour la languette : le focus revient à l'image.
		CadreImage.Focus();
	}

	private void Cadre_SourisBouge(object? sender, PointerEventArgs e)
	{
		if (!_pleinEcran)
		{
			return;
		}
		double y = e.GetPosition(CadreImage).Y;
		if (y < 6 && !CadreBarre.IsVisible)
		{
			CadreBarre.IsVisible = true;
		}
		else if (y > CadreBarre.Bounds.Height + 60 && CadreBarre.IsVisible)
		{
			CadreBarre.IsVisible = false;
		}
	}

	private void Agrandir_Click(object? sender, RoutedEventArgs e)
	{
		if (_pleinEcran)
		{
			// Le plein écran se quitte comme dans un lecteur, puis la fenêtre est agrandie.
			BasculerPleinEcran();
			WindowState = WindowState.Maximized;
			return;
		}
		WindowState = WindowState == WindowState.Maximized
			? WindowState.Normal : WindowState.Maximized;
	}

	private void Reduire_Click(object? sender, RoutedEventArgs e)
		=> WindowState = WindowState.Minimized;

	// -------- Chat --------
	private void Chat_Click(object? sender, RoutedEventArgs e)
	{
		PanneauChat.IsVisible = !PanneauChat.IsVisible;
		if (PanneauChat.IsVisible)
		{
			_nonLus = 0;
			PastilleChat.IsVisible = false;
			SaisieChat.Focus();
			DefilementChat.ScrollToEnd();
		}
		else
		{
			CadreImage.Focus();
		}
	}

	private async Task BoucleChatAsync(CancellationToken jeton)
	{
		while (!jeton.IsCancellationRequested)
		{
			try
			{
				Reponse r = await ChatAsync(null, jeton);
				if (!r.Ok && FinParLeClient(r.Erreur))
				{
					break;
				}
				Dispatcher.UIThread.Post(() => Reponses(r));
				await Task.Delay(2000, jeton);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception e)
			{
				if (FinParLeClient(e.Message) || Volatile.Read(in _finClient) != 0)
				{
					// Le client a fermé la session : les réponses ne viendront plus.
					break;
				}
				try
				{
					await Task.Delay(4000, jeton);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}
		LiaisonConsole? liaison = _liaisonChat;
		if (liaison is not null)
		{
			_liaisonChat = null;
			await liaison.DisposeAsync();
		}
	}

	private async Task<Reponse> ChatAsync(string? texte, CancellationToken jeton)
	{
		// Un seul échange à la fois sur la liaison partagée ; elle se rouvre toute seule si le
		// relais la ferme entre deux messages.
		await _uneLiaisonChat.WaitAsync(jeton);
		try
		{
			if (_liaisonChat is { Cassee: true } casse)
			{
				_liaisonChat = null;
				await casse.DisposeAsync();
			}
			_liaisonChat ??= await OuvrirLiaisonAsync(jeton, 3, "chat");
			try
			{
				return await _liaisonChat.EchangerAsync(
					new Requete { Op = "chat", Action = string.IsNullOrEmpty(texte) ? "lire" : "ecrire",
						Texte = texte }, jeton);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				await _liaisonChat.DisposeAsync();
				_liaisonChat = null;
				throw;
			}
		}
		finally
		{
			_uneLiaisonChat.Release();
		}
	}

	private void Reponses(Reponse r)
	{
		if (!r.Ok || string.IsNullOrEmpty(r.SortieStandard))
		{
			return;
		}
		foreach (string ligne in r.SortieStandard.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			Ajouter(ligne, false);
			if (!PanneauChat.IsVisible)
			{
				_nonLus++;
				NombreChat.Text = _nonLus.ToString(System.Globalization.CultureInfo.InvariantCulture);
				PastilleChat.IsVisible = true;
				Alerter("message de " + _ordinateur.Titre + " : " + ligne);
			}
		}
	}

	private MessageChat Ajouter(string texte, bool deMoi)
	{
		var m = new MessageChat(texte, deMoi, deMoi ? "Vous" : _ordinateur.Titre);
		_messages.Add(m);
		ChatVide.IsVisible = false;
		// Le défilement suit le texte, une fois celui-ci mis en page.
		Dispatcher.UIThread.Post(() => DefilementChat.ScrollToEnd(),
			DispatcherPriority.Background);
		return m;
	}

	/// <summary>
	/// Par position si le client connaît les scancodes et si ce poste n'est pas en mode texte.
	/// </summary>
	private bool ParPosition => _scancodes && !_clavierTexte;

	private void Clavier()
	{
		// Jamais de touche coincée là-bas : on lâche tout en quittant l'image ou la fenêtre.
		Deactivated += (_, _) => LacherTout();
		CadreImage.LostFocus += (_, _) => LacherTout();
		Closing += (_, _) => LacherTout();
	}

	private void ModeClavier(bool texte)
	{
		LacherTout();
		Preferences.ClavierTexte = _clavierTexte = texte;
		Alerter(!_scancodes
			? "clavier : ce client ne connaît que les caractères (version ancienne)"
			: texte
				? "clavier : par caractère (le texte tapé ici arrive tel quel)"
				: "clavier : par position (la disposition du PC distant décide des caractères)");
	}

	/// <summary>
	/// Envoie une touche et tient le compte des touches tenues chez le client. Le Ctrl gauche
	/// seul est retenu tant qu'on ne sait pas s'il s'agit d'AltGr.
	/// </summary>
	private void EnvoyerTouche(int vk, bool haut, int scan = 0, bool etendue = false)
	{
		int touche = Cle(vk, scan, etendue);
		// Ctrl gauche tout seul : on ne sait pas encore si c'est la vraie touche ou AltGr
		// (Ctrl gauche suivi d'Alt droit).
		if (vk == VkCtrlG)
		{
			if (!haut)
			{
				if (!_touchesEnvoyees.Contains(touche))
				{
					_ctrlEnAttente = true;
				}
				return;
			}
			if (_ctrlFantome)
			{
				_ctrlFantome = false;
				return;
			}
		}
		else if (vk == VkAltD && !haut && _ctrlEnAttente)
		{
			_ctrlEnAttente = false;
			_ctrlFantome = true;
		}
		// Tout ce qui vient après un Ctrl en attente le confirme comme touche réelle.
		LacherCtrlEnAttente();
		if (haut)
		{
			_touchesEnvoyees.Remove(touche);
		}
		else
		{
			_touchesEnvoyees.Add(touche);
		}
		Envoyer(RequeteTouche(vk, haut, scan, etendue));
	}

	private static int Cle(int vk, int scan, bool etendue)
		=> vk == 0 ? 0x10000 | scan | (etendue ? 256 : 0) : vk;

	/// <summary>
	/// Une touche physique, annoncée par son scancode quand on le connaît : le client choisit
	/// alors le caractère dans sa propre disposition. À l'appui, hors touches de verrouillage,
	/// les verrouillages de ce poste l'accompagnent ; le relâchement reprend le scancode de
	/// l'appui.
	/// </summary>
	private Requete RequeteTouche(int vk, bool haut, int scan, bool etendue)
	{
		int touche = Cle(vk, scan, etendue);
		if (haut && _scanDe.Remove(touche, out var physique))
		{
			(scan, etendue) = physique;
		}
		if (!_scancodes || scan == 0)
		{
			return new Requete { Op = "entree", Action = haut ? "touche-haut" : "touche-bas", Touche = vk };
		}
		if (!haut)
		{
			_scanDe[touche] = (scan, etendue);
		}
		return new Requete
		{
			Op = "entree", Action = haut ? "touche-haut" : "touche-bas",
			Touche = vk, Scan = scan, Etendue = etendue, Mode = "map",
			Verrous = haut || Scancodes.EstVerrou(scan, etendue) ? null : Verrous(),
		};
	}

	/// <summary>
	/// Les verrouillages de ce poste, comme les donne Windows au moment de la touche ; rien
	/// hors de Windows.
	/// </summary>
	private static int? Verrous()
	{
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		int v = GetKeyState(0x14) & 1;                  // VK_CAPITAL
		v |= (GetKeyState(0x90) & 1) << 1;              // VK_NUMLOCK
		v |= (GetKeyState(0x91) & 1) << 2;              // VK_SCROLL
		return v;
	}

	/// <summary>
	/// Le Ctrl en attente part : la touche était réelle, et le client doit la tenir avant la
	/// touche qui la confirme. Le scancode 29 est le Ctrl gauche.
	/// </summary>
	private void LacherCtrlEnAttente()
	{
		if (!_ctrlEnAttente)
		{
			return;
		}
		_ctrlEnAttente = false;
		_touchesEnvoyees.Add(VkCtrlG);
		_entrees.Writer.TryWrite(RequeteTouche(VkCtrlG, false, 0x1D, false) with { Ecran = _ecran });
	}

	/// <summary>
	/// On relâche tout ce qu'on a dit tenu : sinon le client reste avec une touche coincée.
	/// </summary>
	private void LacherTout()
	{
		_ctrlEnAttente = false;
		_ctrlFantome = false;
		// Le client repart avec un état propre.
		_vEnAttente = false;
		_enTexte.Clear();
		_toucheSansVk = false;
		foreach (int touche in _touchesEnvoyees)
		{
			bool generique = (touche & 0x10000) != 0;
			_entrees.Writer.TryWrite(RequeteTouche(generique ? 0 : touche,
				true, generique ? touche & 0xFF : 0, generique && (touche & 256) != 0)
				with { Ecran = _ecran });
		}
		_touchesEnvoyees.Clear();
		_scanDe.Clear();
		// Un client qui connaît les scancodes relâche aussi tout de son côté.
		if (_scancodes)
		{
			_entrees.Writer.TryWrite(new Requete { Op = "entree", Action = "tout-relacher", Ecran = _ecran });
		}
	}

	/// <summary>
	/// La copie est lue localement : les fichiers qui ont un chemin sur ce poste, et ceux
	/// qui n'en ont pas et devront être relus.
	/// </summary>
	private async Task<CopieLocale> LireCopieAsync()
	{
		var reels = new List<string>();
		var virtuels = new List<IStorageFile>();
		string? erreur = null;
		// La voie normale : le presse-papiers d'Avalonia, trié entre éléments avec et sans
		// chemin local.
		try
		{
			if (TopLevel.GetTopLevel(this)?.Clipboard is { } p
				&& await p.TryGetFilesAsync() is { } items)
			{
				(reels, var sans) = ElneRel.Relais.CollageFichiers.Trier(items, i => i.TryGetLocalPath());
				virtuels = sans.OfType<IStorageFile>().ToList();
			}
		}
		catch (Exception e)
		{
			erreur = e.Message;
		}
		// Sous Windows, si la voie normale n'a rien donné, on lit directement le presse-papiers.
		if (reels.Count + virtuels.Count == 0 && OperatingSystem.IsWindows())
		{
			try
			{
				var (genre, chemins) = PressePapiersRiche.Contenu();
				if (genre == "fichiers")
				{
					reels = chemins;
					erreur = null;
				}
			}
			catch (Exception e)
			{
				erreur ??= e.Message;
			}
		}
		Erreurs.Trace($"Ctrl+V : lu ici {reels.Count} fichier(s), {virtuels.Count} sans chemin"
			+ (erreur is null ? "" : ", erreur " + erreur));
		return new CopieLocale(reels, virtuels, erreur);
	}

	/// <summary>
	/// Le numéro de séquence du presse-papiers noté à la dernière copie venue du client. S'il
	/// n'a pas bougé depuis, la copie vient du client, pas de ce poste.
	/// </summary>
	private bool CopieDuClient()
		=> _copieClient is { } c && OperatingSystem.IsWindows() && GetClipboardSequenceNumber() == c;

	private void NoterCopieDuClient()
		=> _copieClient = OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : null;

	/// <summary>
	/// Rien à coller d'ici : si la lecture locale a réussi, on demande ce que le client a dans
	/// son presse-papiers pour dire la raison. Un délai court : le presse-papiers du client
	/// peut rendre la main lentement.
	/// </summary>
	private async Task AvertirSansCopieAsync(string? erreurLecture)
	{
		string? contenu = null;
		IEnumerable<string>? elements = null;
		if (erreurLecture is null)
		{
			try
			{
				using var delai = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
				delai.CancelAfter(TimeSpan.FromSeconds(2));
				Reponse r = await DemanderAsync(
					new Requete { Op = "presse-papiers", Action = "lire" }, delai.Token);
				contenu = r.Ok ? r.Contenu : null;
				elements = r.Entrees?.Select(e => e.Nom);
			}
			catch (Exception e) when (e is not OperationCanceledException || !_fin.IsCancellationRequested)
			{
				Erreurs.Trace("Ctrl+V : contenu du client inconnu (" + e.Message + ")");
			}
		}
		Erreurs.Trace("Ctrl+V : rien à coller d'ici, contenu du client " + (contenu ?? "?"));
		string? message = CollageFichiers.Avertissement(erreurLecture, contenu, elements);
		if (message is not null)
		{
			Alerter(message);
		}
	}

	/// <summary>
	/// Les fichiers sans chemin local sont écrits dans un dossier temporaire ; on rend, sans
	/// doublon, les racines de premier niveau de ce qui y a été écrit.
	/// </summary>
	private async Task<List<string>> EcrireVirtuelsAsync(List<IStorageFile> virtuels,
		string dossier, CancellationToken jeton)
	{
		var racines = new List<string>();
		var bloc = new byte[1 << 20];
		foreach (var fichier in virtuels)
		{
			string? place = CollageFichiers.PlaceVirtuelle(dossier, fichier.Name);
			if (place is null)
			{
				continue;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(place)!);
			await using (Stream source = await fichier.OpenReadAsync())
			await using (var cible = File.Create(place))
			{
				long faits = 0;
				int lus;
				while ((lus = source.Read(bloc, 0, bloc.Length)) > 0)
				{
					jeton.ThrowIfCancellationRequested();
					cible.Write(bloc, 0, lus);
					faits += lus;
					Alerter($"lecture de {fichier.Name} : {Tailles.Lisible(faits)}");
					await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
				}
			}
			string racine = Path.Combine(dossier,
				Path.GetRelativePath(dossier, place).Split(Path.DirectorySeparatorChar)[0]);
			if (!racines.Contains(racine, StringComparer.OrdinalIgnoreCase))
			{
				racines.Add(racine);
			}
		}
		return racines;
	}

	private void CtrlV(int vk)
	{
		LacherCtrlEnAttente();
		// Le Ctrl manquant s'ajoute pour le seul temps du V.
		bool controleReel = _touchesEnvoyees.Contains(VkCtrlG) || _touchesEnvoyees.Contains(VkCtrlD);
		if (!controleReel)
		{
			Envoyer(RequeteTouche(VkCtrlG, false, 0x1D, false));
		}
		Envoyer(new Requete { Op = "entree", Action = "touche-bas", Touche = vk });
		Envoyer(new Requete { Op = "entree", Action = "touche-haut", Touche = vk });
		if (!controleReel)
		{
			Envoyer(RequeteTouche(VkCtrlG, true, 0x1D, false));
		}
	}

	/// <summary>
	/// Les fichiers d'abord, puis les éléments sont posés dans le presse-papiers du client ;
	/// le Ctrl+V arrive ensuite sur sa session, comme une vraie touche.
	/// </summary>
	private async Task CollerFichiersAsync(CopieLocale copie, int vk)
	{
		if (_collage is not null)
		{
			Alerter("un collage est déjà en cours (Plus > Annuler le collage)");
			return;
		}
		using var collage = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
		_collage = collage;
		var jeton = collage.Token;
		var chrono = Stopwatch.StartNew();
		string? temporaire = null;
		try
		{
			Alerter("préparation du collage...");
			Reponse dossier = await DemanderAsync(new Requete { Op = "presse-papiers",
				Action = "ecrire-fichiers", Texte = "" }, jeton);
			if (!dossier.Ok)
			{
				Alerter("collage de fichiers impossible : " + dossier.Erreur);
				return;
			}
			string attente = CollageFichiers.DossierAttente(DateTime.Now);
			var sources = new List<string>(copie.Reels);
			if (copie.Virtuels.Count > 0)
			{
				temporaire = Path.Combine(Path.GetTempPath(), "ElneRel-colle-" + Path.GetFileName(attente));
				sources.AddRange(await EcrireVirtuelsAsync(copie.Virtuels, temporaire, jeton));
			}
			CollageFichiers.Plan plan = await Task.Run(() => CollageFichiers.Preparer(sources, attente), jeton);
			if (plan.Elements.Count == 0)
			{
				Alerter("les fichiers copiés n'existent plus");
				return;
			}
			await MenageAsync(jeton);
			// Les dossiers d'abord.
			foreach (string relatif in plan.Dossiers)
			{
				Reponse r = await DemanderAsync(new Requete { Op = "mkdir", Chemin = relatif }, jeton);
				if (!r.Ok)
				{
					Alerter("collage impossible : " + r.Erreur);
					return;
				}
			}
			long envoyes = 0;
			foreach (CollageFichiers.Fichier fichier in plan.Fichiers)
			{
				string? dernierTemoin = await EnvoyerPourCollerAsync(fichier, envoyes, plan.Total, chrono, jeton);
				if (dernierTemoin is not null)
				{
					Alerter(Path.GetFileName(fichier.Ici) + " : " + dernierTemoin);
					return;
				}
				envoyes += fichier.Taille;
			}
			Reponse place = await DemanderAsync(new Requete { Op = "presse-papiers",
				Action = "ecrire-fichiers", Texte = string.Join('\n', plan.Elements) }, jeton);
			if (!place.Ok)
			{
				Alerter("presse-papiers : " + place.Erreur);
				return;
			}
			JournalSessions.Noter(_ordinateur.Titre);
			string nom = plan.Elements.Count == 1 ? Path.GetFileName(plan.Elements[0])! : $"{plan.Elements.Count} éléments";
			if (Controle)
			{
				CtrlV(vk);
				Alerter($"{nom} collé chez le client ({Tailles.Lisible(plan.Total)} en {Tailles.Duree(chrono.Elapsed)})");
			}
			else
			{
				Alerter(nom + " prêt : contrôle coupé, collez chez le client avec Ctrl+V");
			}
		}
		catch (OperationCanceledException) when (!_fin.IsCancellationRequested)
		{
			Alerter("collage annulé");
		}
		catch (OperationCanceledException)
		{
			// La session se ferme : rien à dire.
		}
		catch (Exception e)
		{
			Alerter("collage impossible : " + e.Message);
		}
		finally
		{
			_collage = null;
			try { if (temporaire is not null) Directory.Delete(temporaire, true); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}
}
