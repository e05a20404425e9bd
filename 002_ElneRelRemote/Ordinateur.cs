/*
 * A PcCarnet whose Pastille is Palette.Vert when Connecte and Palette.GrisClair otherwise; the
 * Changees override hands Pastille's name to Dire.
 */
using Avalonia.Media;

namespace ElneRel.Remote;

public sealed class Ordinateur(string client) : PcCarnet(client)
{
    private static readonly IBrush EnLigne = new SolidColorBrush(Palette.Vert);
    private static readonly IBrush HorsLigne = new SolidColorBrush(Palette.GrisClair);

    public IBrush Pastille => Connecte ? EnLigne : HorsLigne;

    protected override void Changees() => Dire(nameof(Pastille));
}
