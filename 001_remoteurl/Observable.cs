using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElneRel.Remote;

/// <summary>Base des modèles de vue : une propriété qui change le dit à la fenêtre.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Pose la valeur et le dit ; faux si elle était déjà là.</summary>
    protected bool Changer<T>(ref T champ, T valeur, [CallerMemberName] string nom = "")
    {
        if (EqualityComparer<T>.Default.Equals(champ, valeur)) return false;
        champ = valeur;
        Dire(nom);
        return true;
    }

    /// <summary>Dit qu'une propriété a changé (une propriété calculée, par exemple).</summary>
    protected void Dire(string nom) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
}
