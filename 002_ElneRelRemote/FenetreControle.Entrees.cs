/*
 * Turns the operator's pointer, wheel and key events over the displayed client screen into
 * "entree" requests queued through Envoyer. In drawing mode the same events become strokes and
 * shapes sent as "dessin" requests. Those requests are chained on _fileDessin so they reach the
 * client one after another, in order. EnregistrerImage runs per received frame: it starts a
 * pending recording, then copies the frame, scales it to the video size, marks the cursor and
 * appends it to the recorder. Clipboard shortcuts are caught in PressePapiers before the normal
 * key path, and file requests go through DemanderAsync on a "fichiers" link.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Input;
using ElneRel.Relais;
using ElneRel.Support;
using SkiaSharp;

namespace ElneRel.Remote;

public partial class FenetreControle : Avalonia.Controls.Window
{
  /// <summary>
  /// Lists the remote paste folder and removes each subfolder that CollageFichiers.Perime judges
  /// stale at the current local time. Errors other than cancellation are swallowed, so a failed
  /// cleanup does not reach the caller.
  /// </summary>
  private async Task MenageAsync(CancellationToken jeton)
  {
    try
    {
      var rep = await DemanderAsync(new Requete { Op = "ls", Chemin = "C:\\ProgramData\\ElneRel-colle" }, jeton);
      // A refused listing or a null entry list both become an empty array, so the loop simply does
      // nothing.
      var entrees = (rep.Ok ? rep.Entrees : null) ?? Array.Empty<EntreeFichier>();
      foreach (var e in entrees)
        if (e.Type == "dossier" && CollageFichiers.Perime(e.Nom, DateTime.Now))
          await DemanderAsync(new Requete { Op = "rm", Chemin = "C:\\ProgramData\\ElneRel-colle\\" + e.Nom, Recursif = true }, jeton);
    }
    catch (Exception ex) when (ex is not OperationCanceledException) { }
  }

  /// <summary>
  /// Stamps the request with the current screen and notes whether drawings remain on the client,
  /// which an "effacer" request resets.
  /// </summary>
  private void EnvoyerDessin(Requete requete)
  {
    requete = requete with { Ecran = _ecran };
    _dessinEnvoye = requete.Action != "effacer";
    // ContinueWith on an async lambda yields a Task<Task>. Unwrap makes _fileDessin complete only
    // when the send itself finishes, so each drawing waits for the previous one and arrives in
    // order.
    _fileDessin = _fileDessin.ContinueWith(async _ =>
    {
      try
      {
        await using var liaison = await OuvrirLiaisonAsync(CancellationToken.None, 3, null);
        var rep = await liaison.EchangerAsync(requete, CancellationToken.None);
        // The continuation may not run on the UI thread, so Alerter is posted there.
        if (!rep.Ok) Avalonia.Threading.Dispatcher.UIThread.Post(() =>
          Alerter("dessin : " + rep.Erreur));
      }
      catch (Exception ex) { Avalonia.Threading.Dispatcher.UIThread.Post(() => Alerter("dessin : " + ex.Message)); }
    }).Unwrap();
  }

  private void Dessin_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    // Le clic bascule la case ; affiché ?.IsChecked, le menu revenait sur son état d'avant.
    CaseDessin.IsChecked = _dessin;
    // The flyout is rebuilt on every click so the bold tool and the "Arrêter" item match the
    // current state.
    var menu = new Avalonia.Controls.MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
    AjouterOutils(menu.Items);
    menu.ShowAt(CaseDessin);
  }

  private void AjouterOutils(Avalonia.Controls.ItemCollection menu)
  {
    // The current tool is shown in bold only while drawing mode is on.
    foreach (var (outil, nom, icone) in Outils)
    {
      var item = new Avalonia.Controls.MenuItem
      {
        Header = nom,
        Icon = Icone(icone),
        FontWeight = _dessin && _outil == outil ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
      };
      item.Click += (_, _) => ChoisirOutil(outil);
      menu.Add(item);
    }
    menu.Add(new Avalonia.Controls.Separator());
    var effacer = new Avalonia.Controls.MenuItem { Header = "Effacer les dessins", Icon = Icone("M8 20 H20 M5 15 L13 7 L18 12 L11 19 H8 Z M9 11 L14 16") };
    effacer.Click += (_, _) =>
    {
      EnvoyerDessin(new Requete { Op = "dessin", Action = "effacer" });
      // Focus goes back to the image frame because Touche forwards keys only while CadreImage is
      // focused.
      CadreImage.Focus();
    };
    menu.Add(effacer);
    if (_dessin)
    {
      var arreter = new Avalonia.Controls.MenuItem { Header = "Arrêter de dessiner", Icon = Icone("M6 6 L18 18 M18 6 L6 18") };
      arreter.Click += (_, _) => ArreterDessin();
      menu.Add(arreter);
    }
  }

  /// <summary>
  /// Enters drawing mode: from here the pointer handlers draw instead of sending input to the
  /// client.
  /// </summary>
  private void ChoisirOutil(Outil outil)
  {
    _outil = outil;
    _dessin = true;
    CaseDessin.IsChecked = true;
    ImageEcran.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);
    Alerter("dessin : glisser sur l'image (la souris et le clavier du client ne sont pas touchés)");
    CadreImage.Focus();
  }

  /// <summary>
  /// Drops any unfinished stroke and shape start so they cannot leak into a later drawing session.
  /// </summary>
  private void ArreterDessin()
  {
    _dessin = false;
    _trait.Clear();
    _debutForme = null;
    CaseDessin.IsChecked = false;
    ImageEcran.Cursor = null;
    CadreImage.Focus();
  }

  /// <summary>
  /// Converts a point on the image into fractions of its displayed size, clamped to 0..1. For
  /// example, (300, 150) on a 600×400 image gives (0.5, 0.375), and x = -20 clamps to 0.
  /// </summary>
  private (double X, double Y) Relatif(Avalonia.Point p) => (
    Math.Clamp(p.X / ImageEcran.Bounds.Width, 0, 1), Math.Clamp(p.Y / ImageEcran.Bounds.Height, 0, 1));

  /// <summary>
  /// Invariant culture keeps '.' as the decimal separator whatever the locale; (0.5, 0.375) becomes
  /// "0.5000,0.3750", and points are joined with ';'.
  /// </summary>
  private static string Points(IEnumerable<(double X, double Y)> points) => string.Join(";",
    points.Select(q => string.Create(CultureInfo.InvariantCulture, $"{q.X:0.0000},{q.Y:0.0000}")));

  /// <summary>
  /// Points are kept in image pixels while the stroke grows. Only the final call converts the whole
  /// stroke and sends it as one "trait", so intermediate moves send nothing.
  /// </summary>
  private void Dessiner(Avalonia.Input.PointerEventArgs e, bool fin)
  {
    _trait.Add(e.GetPosition(ImageEcran));
    if (!fin || _trait.Count <= 1) return;
    var texte = Points(_trait.Select(Relatif));
    _trait.Clear();
    EnvoyerDessin(new Requete { Op = "dessin", Action = "trait", Texte = texte });
  }

  private void Forme(Avalonia.Point a, Avalonia.Point b)
  {
    var longueur = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    // Drags shorter than 4 pixels are ignored, so a plain click does not draw a shape.
    if (longueur < 4) return;
    var points = new List<Avalonia.Point>();
    switch (_outil)
    {
      case Outil.Rectangle:
        // Closed outline through the four corners of the box spanned by a and b, ending back at a.
        points.AddRange([a, new Avalonia.Point(b.X, a.Y), b, new Avalonia.Point(a.X, b.Y), a]);
        break;
      case Outil.Cercle:
        var centre = new Avalonia.Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var demiX = Math.Abs(b.X - a.X) / 2;
        var demiY = Math.Abs(b.Y - a.Y) / 2;
        // Ellipse inscribed in the box, using 65 points; the last point (angle 2π) equals the
        // first, which closes the outline.
        for (var i = 0; i <= 64; i++)
        {
          var angle = i * Math.PI * 2 / 64;
          points.Add(new Avalonia.Point(centre.X + demiX * Math.Cos(angle), centre.Y + demiY * Math.Sin(angle)));
        }
        break;
      default:
        var angle0 = Math.Atan2(b.Y - a.Y, b.X - a.X);
        // Any other tool draws a line from a to b with two wings at ±30° back from b. Wing length
        // is 30% of the drag, clamped to 10..28 px: a 50 px drag gives 15, a 200 px drag gives 28.
        var aile = Math.Clamp(longueur * 0.30, 10, 28);
        Avalonia.Point Aile(double ecart) => new(b.X - aile * Math.Cos(angle0 + ecart), b.Y - aile * Math.Sin(angle0 + ecart));
        points.AddRange([a, b, Aile(Math.PI / 6), b, Aile(-Math.PI / 6)]);
        break;
    }
    EnvoyerDessin(new Requete { Op = "dessin", Action = "trait", Texte = Points(points.Select(Relatif)) });
  }

  /// <summary>
  /// Recording counts as active as soon as it is requested, before the recorder exists.
  /// </summary>
  private bool Enregistrement => _enregistreur != null || _enregistrementDemande;

  /// <summary>
  /// Returns 0 while no target video height is set or the screen height is still unknown.
  /// </summary>
  private int LargeurVideo() => _hauteurVideo > 0 && _ecranHauteur > 0
    ? TailleVideo(_ecranLargeur, _ecranHauteur).Largeur : 0;

  private void EnregistrerImage(Reponse r)
  {
    _curseur = (r.CurseurX, r.CurseurY);
    // The recorder starts on the first frame after the request, using that frame's size.
    // _enregistrementEnCours keeps a second start from being launched while the first is still
    // awaited.
    if (_enregistrementDemande && !_enregistrementEnCours)
    {
      _enregistrementDemande = false;
      _ = DemarrerEnregistrementAsync(r.Largeur, r.Hauteur);
    }
    var enreg = _enregistreur;
    if (enreg == null || _image == null) return;
    var largeur = _image.PixelSize.Width;
    var hauteur = _image.PixelSize.Height;
    using var bitmap = new SKBitmap(new SKImageInfo(largeur, hauteur, SKColorType.Bgra8888, SKAlphaType.Premul));
    // Rows are copied one at a time because the source and destination strides can differ; each
    // copy moves only width × 4 bytes.
    var rangee = new byte[largeur * 4];
    using (var tampon = _image.Lock())
      for (var y = 0; y < hauteur; y++)
      {
        Marshal.Copy(tampon.Address + y * tampon.RowBytes, rangee, 0, rangee.Length);
        Marshal.Copy(rangee, 0, bitmap.GetPixels() + y * bitmap.RowBytes, rangee.Length);
      }
    // A plain copy is used when the sizes already match, otherwise Mitchell cubic resampling. The
    // arrow below is drawn on this separate bitmap.
    using var video = largeur == enreg.Largeur && hauteur == enreg.Hauteur
      ? bitmap.Copy()
      : bitmap.Resize(new SKImageInfo(enreg.Largeur, enreg.Hauteur, SKColorType.Bgra8888, SKAlphaType.Premul),
          new SKSamplingOptions(SKCubicResampler.Mitchell))!;
    // A negative X means no cursor position; the arrow is drawn only when _sansCurseur is set.
    if (_curseur.X >= 0 && _sansCurseur) DessinerFleche(video, _curseur.X, _curseur.Y);
    var bytes = video.Bytes;
    if (_halo && _curseur.X >= 0) Enregistreur.Halo(bytes, enreg.Largeur, enreg.Hauteur, _curseur.X, _curseur.Y);
    enreg.Ajouter(bytes);
    // Octets / 1048576 gives mebibytes, for example 3145728 bytes shows as 3.0 Mo. The colon in
    // the duration format is escaped for mm:ss.
    TexteRec.Text = $"REC {enreg.Duree:mm\\:ss} · {enreg.Octets / 1048576.0:0.0} Mo";
  }

  private async Task DemarrerEnregistrementAsync(int largeurEcran, int hauteurEcran)
  {
    _enregistrementEnCours = true;
    try
    {
      var (largeur, hauteur) = TailleVideo(largeurEcran, hauteurEcran);
      // The file is named from the local time to the second and saved in the per-computer folder.
      var chemin = Path.Combine(DossierPc(), $"video-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
      _enregistreur = await Enregistreur.DemarrerAsync(chemin, largeur, hauteur, _voix);
      if (_enregistreur.ErreurVoix is { } err) Alerter("vidéo sans voix : " + err);
    }
    catch (Exception ex)
    {
      Alerter("enregistrement impossible : " + ex.Message);
      // On failure the REC button is hidden, and the finally block clears the in-progress flag.
      BoutonRec.IsVisible = false;
    }
    finally { _enregistrementEnCours = false; }
  }

  private (int Largeur, int Hauteur) TailleVideo(int largeur, int hauteur)
  {
    // Without a height cap, or when the screen is no taller than the cap, Enregistreur.Taille
    // decides the size.
    if (_hauteurVideo <= 0 || hauteur <= _hauteurVideo) return Enregistreur.Taille(largeur, hauteur);
    var facteur = (double)_hauteurVideo / hauteur;
    // Scales to the cap height keeping the ratio, rounding each side down to an even number.
    // 2560×1440 with cap 1080 gives 1920×1080; 1366×768 with cap 720 gives 1280×720.
    return ((int)(largeur * facteur) / 2 * 2, (int)(hauteur * facteur) / 2 * 2);
  }

  // Le curseur est fourni sans son image : on le dessine par-dessus la vidéo.
  private static void DessinerFleche(SKBitmap video, double fx, double fy)
  {
    // fx and fy are fractions of the frame. The arrow grows for frames taller than 1080 (2160
    // gives ×2) and is never scaled below 1.
    var x = (float)(fx * video.Width);
    var y = (float)(fy * video.Height);
    var echelle = Math.Max(1f, video.Height / 1080f);
    using var canvas = new SKCanvas(video);
    using var chemin = new SKPath();
    chemin.MoveTo(x, y);
    chemin.LineTo(x, y + 17 * echelle);
    chemin.LineTo(x + 4.2f * echelle, y + 13 * echelle);
    chemin.LineTo(x + 7.2f * echelle, y + 19.5f * echelle);
    chemin.LineTo(x + 9.6f * echelle, y + 18.4f * echelle);
    chemin.LineTo(x + 6.7f * echelle, y + 12f * echelle);
    chemin.LineTo(x + 12f * echelle, y + 12f * echelle);
    chemin.Close();
    // A white fill with a black outline on top keeps the arrow visible on both dark and light
    // backgrounds.
    using var blanc = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
    using var bord = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f * echelle };
    canvas.DrawPath(chemin, blanc);
    canvas.DrawPath(chemin, bord);
  }

  private string DossierPc()
  {
    // Splitting on invalid file-name characters and concatenating removes them, so "PC:Accueil"
    // becomes "PCAccueil".
    var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
      "ElneRel Remote", string.Concat(_ordinateur.Titre.Split(Path.GetInvalidFileNameChars())));
    Directory.CreateDirectory(dossier);
    return dossier;
  }

  /// <summary>
  /// Input is forwarded only when not view-only, the Contrôle box is ticked and a frame has
  /// arrived.
  /// </summary>
  private bool Controle => !_voirSeulement && CaseControle.IsChecked == true && _image != null;

  private void Envoyer(Requete requete)
  {
    // A pending Ctrl is released through LacherCtrlEnAttente before any request that is not a key
    // press or release, so that release is queued ahead of it.
    var lacher = _ctrlEnAttente && requete.Action is not ("touche-bas" or "touche-haut");
    if (lacher) LacherCtrlEnAttente();
    _entrees.Writer.TryWrite(requete with { Ecran = _ecran });
  }

  private (double X, double Y) PositionSur(PointerEventArgs e)
  {
    var point = e.GetPosition(ImageEcran);
    var cadre = ImageEcran.Bounds.Size;
    return ControleVue.Position(point.X, point.Y, cadre.Width, cadre.Height);
  }

  private void Image_Deplace(object? sender, PointerEventArgs e)
  {
    if (_dessin)
    {
      // In drawing mode only the freehand tool, with a started stroke and the left button held,
      // adds points. Moves are never sent to the client then.
      if (_outil == Outil.Main && _trait.Count > 0 && e.GetCurrentPoint(ImageEcran).Properties.IsLeftButtonPressed)
        Dessiner(e, false);
      return;
    }
    // Moves are throttled to one per 16 ms; moves in between are dropped, not queued.
    if (!Controle || Stopwatch.GetElapsedTime(_dernierDeplacement) < TimeSpan.FromMilliseconds(16)) return;
    _dernierDeplacement = Stopwatch.GetTimestamp();
    var (x, y) = PositionSur(e);
    Envoyer(new Requete { Op = "entree", Action = "deplace", X = x, Y = y });
  }

  /// <summary>
  /// Only left, right and middle presses and releases map to a name. Other kinds return null, and
  /// callers ignore them.
  /// </summary>
  private static string? Bouton(PointerUpdateKind sorte) => sorte switch
  {
    PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => "gauche",
    PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => "droit",
    PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => "milieu",
    _ => null,
  };

  private void Image_Appui(object? sender, PointerPressedEventArgs e)
  {
    // Focus is taken first so later key events reach the frame.
    CadreImage.Focus();
    if (_dessin)
    {
      var appui = e.GetCurrentPoint(ImageEcran);
      if (!appui.Properties.IsLeftButtonPressed) return;
      _trait.Clear();
      switch (_outil)
      {
        case Outil.Main:
          Dessiner(e, false);
          break;
        case Outil.Texte:
          // The text tool is started without awaiting it; other tools keep the start point for
          // Forme at release.
          EcrireAsync(e.GetPosition(ImageEcran));
          break;
        default:
          _debutForme = e.GetPosition(ImageEcran);
          break;
      }
      e.Handled = true;
      return;
    }
    if (!Controle)
    {
      // The hint appears only when the unticked box is the reason, not for view-only mode or a
      // missing image.
      if (!_voirSeulement && CaseControle.IsChecked != true)
        Alerter("Cochez « Contrôle » pour cliquer et taper sur le PC du client");
      return;
    }
    var point = e.GetCurrentPoint(ImageEcran);
    var bouton = Bouton(point.Properties.PointerUpdateKind);
    if (bouton == null) return;
    var (x, y) = PositionSur(e);
    Envoyer(new Requete { Op = "entree", Action = "bas", Bouton = bouton, X = x, Y = y });
    e.Handled = true;
  }

  private void Image_Relache(object? sender, PointerReleasedEventArgs e)
  {
    if (_dessin)
    {
      // A pending shape ends at the release point; otherwise an open freehand stroke is finished
      // and sent.
      if (_debutForme is { } debut)
      {
        _debutForme = null;
        Forme(debut, e.GetPosition(ImageEcran));
      }
      else if (_trait.Count > 0) Dessiner(e, true);
      e.Handled = true;
      return;
    }
    if (!Controle || Bouton(e.GetCurrentPoint(ImageEcran).Properties.PointerUpdateKind) is not { } bouton) return;
    var (x, y) = PositionSur(e);
    Envoyer(new Requete { Op = "entree", Action = "haut", Bouton = bouton, X = x, Y = y });
    e.Handled = true;
  }

  private void Image_Molette(object? sender, PointerWheelEventArgs e)
  {
    if (!Controle) return;
    var (x, y) = PositionSur(e);
    Envoyer(new Requete
    {
      Op = "entree", Action = "molette",
      Delta = (int)Math.Round(e.Delta.Y * 120),
      X = x, Y = y,
    });
    e.Handled = true;
  }

  private void Touche(KeyEventArgs e, bool haut)
  {
    _toucheSansVk = false;
    // F11 toggles full screen on press only and is never forwarded.
    if (e.Key == Key.F11)
    {
      if (!haut) BasculerPleinEcran();
      e.Handled = true;
      return;
    }
    if (Controle) RendreClavierImage();
    if (!Controle || !CadreImage.IsFocused) return;
    var vk = Touches.Vk(e.Key);
    var (sc, e0) = Scancodes.De(e.PhysicalKey);
    // A release whose press was left to text input is dropped, so the client gets no release
    // without a matching press.
    if (haut && _enTexte.Remove(e.Key)) return;
    // In position mode any key with a scancode is sent by scancode, after the clipboard check.
    if (ParPosition && sc != 0)
    {
      if (PressePapiers(e, haut, vk)) { e.Handled = true; return; }
      EnvoyerTouche(vk, haut, sc, e0);
      e.Handled = true;
      return;
    }
    // Keys without a virtual-key code, or printable keys whose modifiers mean text, are left to
    // Texte_Saisi. _toucheSansVk lets the next text input be forwarded.
    if (vk == 0 || (!haut && Touches.Ecrit(e.Key) && Touches.EnTexte(e.KeyModifiers)))
    {
      _toucheSansVk = !haut;
      if (!haut && vk != 0) _enTexte.Add(e.Key);
      return;
    }
    if (PressePapiers(e, haut, vk)) { e.Handled = true; return; }
    EnvoyerTouche(vk, haut, sc, e0);
    e.Handled = true;
  }

  private void Texte_Saisi(object? sender, TextInputEventArgs e)
  {
    // Only text that directly follows a press deferred by Touche is sent; clearing the flag sends
    // it once.
    if (!_toucheSansVk || !Controle || !CadreImage.IsFocused || string.IsNullOrEmpty(e.Text)) return;
    _toucheSansVk = false;
    Envoyer(new Requete { Op = "entree", Action = "texte", Texte = e.Text });
    e.Handled = true;
  }

  private void CtrlAltSuppr_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    if (Controle) Envoyer(new Requete { Op = "entree", Action = "ctrl-alt-suppr" });
    CadreImage.Focus();
  }

  private async Task<Reponse> DemanderAsync(Requete requete) => await DemanderAsync(requete, _fin.Token);

  /// <summary>
  /// Each request opens its own link on the "fichiers" channel and disposes it after one exchange;
  /// the shorter overload uses _fin.Token.
  /// </summary>
  private async Task<Reponse> DemanderAsync(Requete requete, CancellationToken jeton)
  {
    await using var liaison = await OuvrirLiaisonAsync(jeton, 3, "fichiers");
    return await liaison.EchangerAsync(requete, jeton);
  }

  private bool PressePapiers(KeyEventArgs e, bool haut, int vk)
  {
    // Ctrl counts as held from the modifier, a pending Ctrl, or a left or right Ctrl already sent
    // to the client, unless _ctrlFantome is set.
    var ctrl = !_ctrlFantome && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || _ctrlEnAttente
      || _touchesEnvoyees.Contains(VkCtrlG) || _touchesEnvoyees.Contains(VkCtrlD));
    var estV = Touches.EstV(e.Key, e.PhysicalKey);
    // While a paste is pending, V presses keep it pending and its release ends it, so none of
    // these V events reach the client.
    if (estV && _vEnAttente)
    {
      _vEnAttente = !haut;
      return true;
    }
    if (ctrl && !haut && estV)
    {
      _vEnAttente = true;
      Erreurs.Trace($"Ctrl+V : touche {e.Key}, place {e.PhysicalKey}, modificateurs {e.KeyModifiers}");
      // The paste runs without being awaited; when vk is 0, 'V' is passed as the key code.
      CollerPuisToucheAsync(vk == 0 ? 'V' : vk);
      return true;
    }
    // For Ctrl+C or Ctrl+X the release is forwarded, then the client's clipboard is fetched, and
    // the normal send is skipped.
    if (ctrl && haut && e.Key is Key.C or Key.X)
    {
      Envoyer(new Requete { Op = "entree", Action = "touche-haut", Touche = vk });
      RecupererPressePapiersAsync();
      return true;
    }
    return false;
  }
}
