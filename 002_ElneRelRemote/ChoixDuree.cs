using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Liste déroulante des durées d'accord, tirées de <see cref="RegleAccord.Durees"/>.
/// </summary>
public static class ChoixDuree
{
    /// <summary>Remplit la liste pour une durée en cours : liste non recréée quand les durées n'ont pas
    /// changé, sélection placée sur la durée donnée, bornée à la durée maximale.</summary>
    public static void Remplir(ComboBox liste, int secondes)
    {
        var durees = RegleAccord.Durees(secondes);
        var index = durees.ToList().IndexOf(Math.Clamp(secondes, 0, (int)RegleAccord.DureeMax.TotalSeconds));
        if (liste.Tag is IReadOnlyList<int> precedentes && precedentes.SequenceEqual(durees))
        {
            liste.SelectedIndex = index;
            return;
        }
        liste.ItemsSource = durees.Select(RegleAccord.LibelleDuree).ToList();
        liste.Tag = durees;
        liste.SelectedIndex = index;
    }

    /// <summary>Durée choisie ; la durée par défaut si la liste est vide ou sans sélection.</summary>
    public static int Lire(ComboBox liste) => liste.Tag is IReadOnlyList<int> durees
        && liste.SelectedIndex is var i && i >= 0 && i < durees.Count
        ? durees[i]
        : (int)RegleAccord.DureeParDefaut.TotalSeconds;
}
