using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Comptes du relais : qui a acces au site, avec quel role et sur quelle entreprise.
/// </summary>
public sealed partial class Comptes
{
    public sealed partial record InvitationVue;

    private sealed record DroitAdmin(DateTime Octroi, DateTime Dernier);
}
