/*
 * Shows a window listing interventions, narrowed by a search box and a person selector. The filter
 * state lives in a HistoriqueVue built from the title and list. The text box and combo box write
 * their values into it. When it reports a change to Visibles, Remplir rebuilds the list. A context
 * menu on the list copies the view's text.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace ElneRel.Remote;

public sealed class FenetreHistorique : Window
{
  private readonly HistoriqueVue _vue;
  private readonly StackPanel    _liste;
  private readonly TextBox       _recherche;
  private readonly ComboBox      _personne;
  private readonly TextBlock     _compte;

  public FenetreHistorique(string titre, List<Intervention> interventions)
  {
    // Controls are created before the view and the event hookups below, because the handlers and
    // Remplir use these fields.
    _liste     = new StackPanel();
    _recherche = new TextBox { PlaceholderText = "Rechercher…" };
    _personne  = new ComboBox { MinWidth = 200, Margin = new(8, 0, 0, 0) };
    _compte    = new TextBlock { Classes = { "Aide" }, Margin = new(0, 8, 0, 0) };
    _vue       = new(titre, interventions);

    Title = _vue.TitreFenetre;
    Width = 640; Height = 620; MinWidth = 420; MinHeight = 320;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Background = (Avalonia.Media.IBrush?)Application.Current!.FindResource("Fond");

    AutomationProperties.SetName(_recherche, "Rechercher");
    AutomationProperties.SetName(_personne, "Personne");
    _personne.ItemsSource = _vue.Personnes;
    // The first person is selected before SelectionChanged is subscribed, so this initial
    // selection is not pushed into the view.
    _personne.SelectedIndex = 0;
    _recherche.TextChanged += (_, _) => _vue.Recherche = _recherche.Text ?? "";
    _personne.SelectionChanged += (_, _) => _vue.Personne = _personne.SelectedItem as string;
    // Only a Visibles change triggers a rebuild, so Compte is refreshed only together with the
    // list.
    _vue.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(HistoriqueVue.Visibles)) Remplir(); };

    // In a DockPanel whose last child fills by default, the combo box docks right and the search
    // box, added last, takes the remaining width.
    DockPanel.SetDock(_personne, Dock.Right);
    var filtres = new DockPanel();
    filtres.Children.Add(_personne);
    filtres.Children.Add(_recherche);

    var tete = new StackPanel { Margin = new(24, 20, 24, 8) };
    tete.Children.Add(new TextBlock { Text = "Interventions", Classes = { "GrandTitre" } });
    tete.Children.Add(new TextBlock { Text = titre, Classes = { "Aide" }, Margin = new(0, 2, 0, 12) });
    tete.Children.Add(filtres);
    tete.Children.Add(_compte);
    DockPanel.SetDock(tete, Dock.Top);

    // The header docks at the top and the scroll viewer, as the last child, fills the rest of the
    // window.
    Content = new DockPanel { Children = { tete, new ScrollViewer { Content = _liste, Padding = new(24, 4, 24, 20) } } };
    Copie.MenuTout(_liste, _vue.TexteCopie);
    // This first fill is needed because no Visibles notification has fired yet.
    Remplir();
  }

  private void Remplir()
  {
    _liste.Children.Clear();
    foreach (var i in _vue.Visibles)
      _liste.Children.Add(Interventions.Vue(i));
    _compte.Text = _vue.Compte;
    // The placeholder is added after the count is set, so an empty result still shows its count
    // text.
    if (_vue.Visibles.Count == 0)
      _liste.Children.Add(new TextBlock { Text = "Aucune intervention.", Classes = { "Aide" } });
  }
}
