using System.Collections.Concurrent;

namespace ElneRel.Relais;

/// <summary>
/// Compteur d'echecs borne dans le temps : la fenetre se ramene a zero des qu'elle
/// expire avant d'etre consultee, donc un rafale qui s'etale sur le temps ne
/// bloque pas.
/// <para>
/// <c>clesMax</c> borne le tableau : une fois atteint, le quart le plus ancien des
/// entrees part au prochain ajout, et ces cles redemarrent a zero.
/// </para>
/// </summary>
sealed public class CompteurFenetre
{
/// <param name="clesMax">0 : pas de plancher.</param>
public CompteurFenetre(TimeSpan fenetre, int clesMax = 0, Func<DateTime>? horloge = null)
{
_clesMax = clesMax;
_maintenant = horloge ?? (() => DateTime.UtcNow);
Fenetre = fenetre;
}
/// <summary>Fenetre de comptage.</summary>
public TimeSpan Fenetre { get; }
/// <summary>Nombre de cles suivies.</summary>
public int Cles => _comptes.Count;
/// <summary>
/// Ajoute un echec et renvoie le compte de la fenetre : <c>AddOrUpdate</c>, pour ne
/// pas perdre d'echec entre deux appels simultanes.
/// </summary>
public int Ajouter(string cle)
{
if (_clesMax > 0 && _comptes.Count >= _clesMax)
Elaguer();
var maintenant = _maintenant();
return _comptes.AddOrUpdate(cle,
new ValueTuple<int, DateTime>(1, maintenant),
(_, entree) => maintenant - entree.Debut > Fenetre
? new ValueTuple<int, DateTime>(1, maintenant)
: new ValueTuple<int, DateTime>(entree.Compte + 1, entree.Debut)).Compte;
}
/// <summary>Le compte de la cle atteint <paramref name="maximum"/> dans la fenetre courante.</summary>
public bool Atteint(string cle, int maximum) =>
_comptes.TryGetValue(cle, out var entree) && _maintenant() - entree.Debut <= Fenetre && entree.Compte >= maximum;
/// <summary>
/// Retire les entrees dont la fenetre est expiree. <c>TryRemove</c> paire sur l'entree
/// observee, pour ne pas detruire une entree que <see cref="Ajouter"/> vient d'y
/// reecrire entre-temps.
/// </summary>
public void Nettoyer()
{
var maintenant = _maintenant();
foreach (var (cle, entree) in _comptes)
if (maintenant - entree.Debut > Fenetre)
_comptes.TryRemove(new KeyValuePair<string, ValueTuple<int, DateTime>>(cle, entree));
}
/// <summary>Retire le quart le plus ancien des entrees, plus une.</summary>
private void Elaguer()
{
foreach (var cle in _comptes.OrderBy(x => x.Value.Debut).Take(_comptes.Count / 4 + 1).Select(x => x.Key).ToList())
_comptes.TryRemove(cle, out _);
}
private readonly ConcurrentDictionary<string, (int Compte, DateTime Debut)> _comptes = new();
private readonly int _clesMax;
private readonly Func<DateTime> _maintenant;
}
