using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>Une session ouverte par un agent et gardée en réserve : le tunnel déjà annoncé,
/// sa socket, le site qui l'a ouverte et l'adresse vue (celle du WebSocket quand il y en a une).</summary>
public sealed class SessionDisponible(Stream tunnel, Socket socket, string site, string? adresse, bool reglesLimite)
{
    /// <summary>Le flux de la session, après l'annonce.</summary>
    public Stream Tunnel { get; } = tunnel;

    public Socket Socket { get; } = socket;

    /// <summary>Le site annoncé par l'agent.</summary>
    public string Site { get; } = site;

    /// <summary>L'adresse réelle de l'agent, ou <c>null</c> pour celle de la socket.</summary>
    public string? Adresse { get; } = adresse;

    /// <summary>Vrai si l'agent connaît les règles des sessions limitées.</summary>
    public bool ReglesLimite { get; } = reglesLimite;

    /// <summary>Coupe le tunnel : la socket est fermée, ce qui arrête le relais en cours.</summary>
    public void CoupTunnel() => PompeTcp.Fermer(Socket);
}
