using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>Les avis Telegram, envoyés à un remplaçant local de l'API Bot (<c>sendMessage</c>).</summary>
[Collection("ComptesRelais")]
public sealed class TelegramTests : IDisposable
{
    /// <summary>Un serveur HTTP minimal sur 127.0.0.1 qui note chaque requête et répond <see cref="Reponse"/>.</summary>
    private sealed class ApiBot : IDisposable
    {
        private readonly TcpListener _ecoute = new(IPAddress.Loopback, 0);
        public BlockingCollection<(string Chemin, JsonElement Corps)> Recus { get; } = new();
        public string Reponse { get; set; } = "{\"ok\":true,\"result\":{}}";
        public string Url => $"http://127.0.0.1:{((IPEndPoint)_ecoute.LocalEndpoint).Port}";

        public ApiBot()
        {
            _ecoute.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _ecoute.AcceptTcpClientAsync();
                    var flux = client.GetStream();
                    var entete = new List<byte>();
                    while (entete.Count < 4 || entete[^4..] is not [13, 10, 13, 10]) entete.Add((byte)flux.ReadByte());
                    var lignes = Encoding.ASCII.GetString([.. entete]).Split("\r\n");
                    var chemin = lignes[0].Split(' ')[1];
                    var longueur = lignes.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => int.Parse(l[15..].Trim())).Single();
                    var corps = new byte[longueur];
                    await flux.ReadExactlyAsync(corps);
                    Recus.Add((chemin, JsonDocument.Parse(corps).RootElement.Clone()));
                    var octets = Encoding.UTF8.GetBytes(Reponse);
                    await flux.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {octets.Length}\r\nConnection: close\r\n\r\n"));
                    await flux.WriteAsync(octets);
                }
            });
        }

        public (string Chemin, JsonElement Corps) Attendre()
        {
            Assert.True(Recus.TryTake(out var recu, TimeSpan.FromSeconds(10)), "aucun message recu par l'API Bot");
            return recu;
        }

        public void Dispose() => _ecoute.Stop();
    }

    private readonly ApiBot _api = new();

    public TelegramTests()
    {
        Environment.SetEnvironmentVariable(Telegram.VariableUrl, _api.Url);
        Environment.SetEnvironmentVariable(Telegram.VariableJeton, "123:ABC");
        Environment.SetEnvironmentVariable(Telegram.VariableDiscussion, "-1001");
        Environment.SetEnvironmentVariable(Telegram.VariableSujets, "general=7");
    }

    public void Dispose()
    {
        foreach (var variable in new[] { Telegram.VariableUrl, Telegram.VariableJeton, Telegram.VariableDiscussion, Telegram.VariableSujets, Telegram.VariableCritique })
            Environment.SetEnvironmentVariable(variable, null);
        _api.Dispose();
    }

    [Fact]
    public void UnAvisArriveALaDiscussionDeVALTAVIODansSonSujet()
    {
        Telegram.Avertir("🤖 essai d'avis", "general");
        var (chemin, corps) = _api.Attendre();
        Assert.Equal("/bot123:ABC/sendMessage", chemin);
        Assert.Equal("-1001", corps.GetProperty("chat_id").GetString());
        Assert.Equal("🤖 essai d'avis", corps.GetProperty("text").GetString());
        Assert.Equal(7, corps.GetProperty("message_thread_id").GetInt64());

        Environment.SetEnvironmentVariable(Telegram.VariableCritique, "-2002");
        Telegram.AvertirCritique("critique");
        Assert.Equal("-2002", _api.Attendre().Corps.GetProperty("chat_id").GetString());
    }

    [Fact]
    public async Task EnvoyerRendLeMotifDUnRefusEtRienNePartSansJeton()
    {
        Assert.Null(await Telegram.EnvoyerAsync("-42", "bonjour", CancellationToken.None));
        Assert.Equal("-42", _api.Attendre().Corps.GetProperty("chat_id").GetString());

        _api.Reponse = "{\"ok\":false,\"description\":\"Bad Request: chat not found\"}";
        Assert.Equal("Bad Request: chat not found", await Telegram.EnvoyerAsync("-43", "bonjour", CancellationToken.None));
        _api.Attendre();

        Environment.SetEnvironmentVariable(Telegram.VariableJeton, null);
        Assert.NotNull(await Telegram.EnvoyerAsync("-44", "bonjour", CancellationToken.None));
        Telegram.Avertir("rien");
        Assert.False(_api.Recus.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public void UnSoupconNeSeRepetePasEtLaFormeDesDiscussionsEstVerifiee()
    {
        var cle = "essai:" + Guid.NewGuid();
        Telegram.Soupcon(cle, "premier", false);
        Telegram.Soupcon([cle, "autre:" + Guid.NewGuid()], "redit");
        var (_, corps) = _api.Attendre();
        Assert.Contains("premier", corps.GetProperty("text").GetString());
        Assert.True(corps.GetProperty("disable_notification").GetBoolean());
        Assert.False(_api.Recus.TryTake(out _, TimeSpan.FromMilliseconds(500)));

        Assert.True(Telegram.DiscussionValide("-1001234567890"));
        Assert.True(Telegram.DiscussionValide("@support_acme"));
        Assert.False(Telegram.DiscussionValide("@ab"));
        Assert.False(Telegram.DiscussionValide("https://t.me/x"));
        Assert.False(Telegram.DiscussionValide(""));
    }

    [Fact]
    public void CinqConnexionsRateesPreviennentUneFois()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var login = Guid.NewGuid().ToString("N") + "@exemple.fr";
        comptes.Ajouter(login, "Tech", "motdepasse-10", false);
        for (var i = 0; i < 7; i++) comptes.Connecter(login, "faux-mot-de-passe", "123456");
        Assert.Contains("5 connexions ratees pour \"" + login, _api.Attendre().Corps.GetProperty("text").GetString());
        Assert.False(_api.Recus.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }
}
