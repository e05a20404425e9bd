using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace ElneRel.Remote;

/// <summary>
/// Choix du dossier d'une machine : liste des dossiers déjà utilisés, pour ne plus retaper le nom.
/// Sélectionner « + Nouveau dossier… » ouvre la zone de saisie ; <see cref="Text"/> rend dans les deux
/// cas le nom choisi.
/// </summary>
public sealed class ChoixDossier : StackPanel
{
    private const string Sans = "Sans dossier";
    private const string Nouveau = "+ Nouveau dossier…";
    private readonly ComboBox _liste;
    private readonly TextBox _nouveau;

    public ChoixDossier()
    {
        _liste = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _nouveau = new TextBox { PlaceholderText = "Nom du nouveau dossier", IsVisible = false, Margin = new Thickness(0, 6, 0, 0) };
        AutomationProperties.SetName(_liste, "Dossier");
        AutomationProperties.SetName(_nouveau, "Nouveau dossier");
        Children.Add(_liste);
        Children.Add(_nouveau);
        _liste.SelectionChanged += ListeChangee;
        Remplir(Array.Empty<string>(), null);
    }

    public ChoixDossier(IEnumerable<string> dossiers, string? actuel) : this() => Remplir(dossiers, actuel);

    /// <summary>Reconstruit la liste : les dossiers (dédoublonnés, ordre alphabétique) et
    /// <paramref name="actuel"/>, ajouté s'il n'y figure pas, puis sélectionné.</summary>
    public void Remplir(IEnumerable<string> dossiers, string? actuel)
    {
        actuel = string.IsNullOrWhiteSpace(actuel) ? null : actuel.Trim();
        var noms = dossiers.Append(actuel).OfType<string>().Where(d => d.Trim().Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        _liste.ItemsSource = new[] { Sans }.Concat(noms).Append(Nouveau).ToList();
        _liste.SelectedItem = actuel is null ? Sans : noms.First(n => string.Equals(n, actuel, StringComparison.OrdinalIgnoreCase));
        _nouveau.Text = "";
        _nouveau.IsVisible = false;
    }

    /// <summary>Nom du dossier choisi ; vide pour « Sans dossier ».</summary>
    public string Text => (_liste.SelectedItem as string) switch
    {
        Nouveau => _nouveau.Text?.Trim() ?? "",
        Sans or null => "",
        var nom => nom,
    };

    private void ListeChangee(object? sender, SelectionChangedEventArgs e)
    {
        var nouveau = Equals(_liste.SelectedItem, Nouveau);
        _nouveau.IsVisible = nouveau;
        if (nouveau)
        {
            _nouveau.Focus();
        }
    }
}
