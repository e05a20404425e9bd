using System.Collections.Concurrent;

namespace ElneRel.Relais;

/// <summary>
/// Les liaisons ouvertes d'un identifiant, pour les couper ensemble quand le service concerné s'arrête.
/// Coupure par le <c>CancellationTokenSource</c> de chaque liaison plutôt que décompte de sessions.
/// </summary>
public sealed class LiaisonsLimitees
{
    private readonly ConcurrentDictionary<
        string,
        ConcurrentDictionary<CancellationTokenSource, byte>
    > _ouvertes = new(StringComparer.Ordinal);

    /// <summary>Inscrit une liaison ; la libération du retour la retire.</summary>
    public IDisposable Inscrire(string identifiant, CancellationTokenSource coupure)
    {
        ConcurrentDictionary<CancellationTokenSource, byte> liste = _ouvertes.GetOrAdd(
            identifiant,
            _ => new ConcurrentDictionary<CancellationTokenSource, byte>()
        );
        liste[coupure] = 0;
        return new Retrait(() =>
        {
            liste.TryRemove(coupure, out _);
        });
    }

    /// <summary>Nombre de liaisons inscrites.</summary>
    public int Nombre(string identifiant) =>
        _ouvertes.TryGetValue(identifiant, out ConcurrentDictionary<
            CancellationTokenSource,
            byte
        >? liste)
            ? liste.Count
            : 0;

    /// <summary>Coupe toutes les liaisons d'un identifiant ; retour : combien il y en avait.</summary>
    public int Couper(string identifiant)
    {
        if (!_ouvertes.TryRemove(identifiant, out ConcurrentDictionary<CancellationTokenSource, byte>? liste))
        {
            return 0;
        }
        foreach (CancellationTokenSource coupure in liste.Keys)
        {
            try
            {
                coupure.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Relâchée entre le retrait et l'annulation ; rien à couper.
            }
        }
        return liste.Count;
    }

    /// <summary>Identifiants ayant des liaisons inscrites.</summary>
    public IReadOnlyList<string> Sessions() =>
        _ouvertes.Where(p => !p.Value.IsEmpty).Select(p => p.Key).ToArray();

    private sealed class Retrait(Action action) : IDisposable
    {
        private int _fait;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _fait, 1) == 0)
            {
                action();
            }
        }
    }
}
