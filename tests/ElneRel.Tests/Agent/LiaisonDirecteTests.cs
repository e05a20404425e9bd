using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.Agent;

/// <summary>La liaison directe (P2P) sur 127.0.0.1 : perçage entre les deux bouts, puis canaux fiables et
/// ordonnés portés par la liaison.</summary>
public sealed class LiaisonDirecteTests
{
    static UdpClient Port() => new(new IPEndPoint(IPAddress.Loopback, 0));

    static async Task<(LienP2P Technicien, LienP2P Pc)> PercerAsync(uint session, uint sessionPc)
    {
        var (udpTech, udpPc) = (Port(), Port());
        var versPc = (IPEndPoint)udpPc.Client.LocalEndPoint!;
        var versTech = (IPEndPoint)udpTech.Client.LocalEndPoint!;
        var tech = EtablissementP2P.PercerAsync(udpTech, session, [versPc], technicien: true, TimeSpan.FromSeconds(3));
        var pc = EtablissementP2P.PercerAsync(udpPc, sessionPc, [versTech], technicien: false, TimeSpan.FromSeconds(3));
        return ((await tech)!, (await pc)!);
    }

    [Fact]
    public async Task UnCanalOuvertParLeTechnicienArriveAuPcEtPorteLesOctetsDansLesDeuxSens()
    {
        var (tech, pc) = await PercerAsync(77, 77);
        await using var _t = tech;
        await using var _p = pc;
        Assert.True(tech.Vivant && pc.Vivant);

        using var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var servi = Task.Run(async () =>
        {
            await foreach (var canal in pc.CanauxEntrantsAsync(jeton.Token))
            {
                // L'écho renvoie tout ce qui arrive jusqu'à la fermeture du canal par le technicien.
                var tampon = new byte[4096];
                int n;
                while ((n = await canal.ReadAsync(tampon, jeton.Token)) > 0) await canal.WriteAsync(tampon.AsMemory(0, n), jeton.Token);
                return;
            }
        });

        using var flux = tech.Ouvrir();
        var envoi = RandomNumberGenerator.GetBytes(200_000); // plusieurs groupes de segments
        await flux.WriteAsync(envoi, jeton.Token);
        var retour = new byte[envoi.Length];
        Assert.True(await PompeTcp.LireExactementAsync(flux, retour, jeton.Token));
        Assert.Equal(envoi, retour);
        flux.Dispose();
        await servi.WaitAsync(jeton.Token);
    }

    [Fact]
    public async Task DeuxSessionsDifferentesNeSeRejoignentPas()
    {
        var (udpTech, udpPc) = (Port(), Port());
        var tech = EtablissementP2P.PercerAsync(udpTech, 11, [(IPEndPoint)udpPc.Client.LocalEndPoint!], true, TimeSpan.FromSeconds(1));
        var pc = EtablissementP2P.PercerAsync(udpPc, 13, [(IPEndPoint)udpTech.Client.LocalEndPoint!], false, TimeSpan.FromSeconds(1));
        Assert.Null(await tech);
        Assert.Null(await pc);
    }

    [Fact]
    public void LesCandidatsEtLeRelaisSeRelisentDansLeurFormeTexte()
    {
        var candidats = new List<IPEndPoint> { new(IPAddress.Parse("192.0.2.5"), 4000), new(IPAddress.Parse("2001:db8::1"), 4001) };
        Assert.Equal(candidats, EtablissementP2P.Lire(EtablissementP2P.Ecrire(candidats) + ";pas-une-adresse"));
        var relais = new EtablissementP2P.Relais("127.0.0.1", 47010, [1, 2, 3]);
        var relu = EtablissementP2P.Relais.Lire(relais.Ecrire())!;
        Assert.Equal((relais.Hote, relais.Port), (relu.Hote, relu.Port));
        Assert.Equal(relais.Billet, relu.Billet);
        Assert.Null(EtablissementP2P.Relais.Lire("127.0.0.1|AQID"));
        Assert.Null(EtablissementP2P.Relais.Lire("127.0.0.1:47010|pas du base64!"));
    }
}
