using System.Diagnostics;
using System.Runtime.InteropServices;
using ElneRel.Relais;
using ElneRel.Tests.ConsolePc;

namespace ElneRel.Tests.Ecran;

/// <summary>Les essais qui demandent un serveur PulseAudio et paplay ; sans eux, ils le disent et passent.</summary>
public sealed class AvecPulseAttribute : FactAttribute
{
    public static readonly string? Pulseaudio = new[] { "/usr/bin/pulseaudio", "/usr/local/bin/pulseaudio" }.FirstOrDefault(File.Exists);
    public static readonly string? Paplay = new[] { "/usr/bin/paplay", "/usr/local/bin/paplay" }.FirstOrDefault(File.Exists);

    public AvecPulseAttribute()
    {
        if (!OperatingSystem.IsLinux()) Skip = "son PulseAudio : Linux seulement";
        else if (Pulseaudio is null || Paplay is null)
            Skip = "pulseaudio absent (apt-get install -y pulseaudio pulseaudio-utils) : capture du son non essayee";
    }
}

/// <summary>
/// Un serveur PulseAudio d'essai, en mode utilisateur dans un XDG_RUNTIME_DIR temporaire, avec un puits nul
/// pour seule sortie : sa source « monitor » est ce que la console enregistre. PULSE_SERVER est posé dans
/// l'environnement natif du processus (libpulse le lit par getenv).
/// </summary>
public sealed class ServeurPulse : IDisposable
{
    public const string Puits = "essai";
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "elnerel-pulse-" + Guid.NewGuid().ToString("N")[..8]);
    private Process? _serveur;
    public string Adresse { get; } = "";

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int PoserNatif(string nom, string valeur, int remplacer);

    /// <summary>Change l'adresse du serveur que libpulse joindra désormais.</summary>
    public static void Joindre(string adresse) => PoserNatif("PULSE_SERVER", adresse, 1);

    public ServeurPulse()
    {
        if (!OperatingSystem.IsLinux() || AvecPulseAttribute.Pulseaudio is null) return;
        Directory.CreateDirectory(_dossier);
        File.SetUnixFileMode(_dossier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var socket = Path.Combine(_dossier, "native");
        var demarrage = new ProcessStartInfo(AvecPulseAttribute.Pulseaudio)
        {
            ArgumentList =
            {
                "--daemonize=no", "--exit-idle-time=-1", "--disallow-exit", "--use-pid-file=no", "-n",
                $"--load=module-null-sink sink_name={Puits}",
                $"--load=module-native-protocol-unix auth-anonymous=1 socket={socket}",
            },
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        demarrage.Environment["XDG_RUNTIME_DIR"] = _dossier;
        demarrage.Environment["HOME"] = _dossier;
        _serveur = Process.Start(demarrage)!;
        _serveur.BeginErrorReadLine();
        _serveur.BeginOutputReadLine();
        for (var i = 0; i < 100 && !File.Exists(socket); i++) Thread.Sleep(50);
        Adresse = "unix:" + socket;
        Joindre(Adresse);
    }

    /// <summary>Joue <paramref name="wav"/> sur le puits nul ; le processus paplay est rendu.</summary>
    public Process Jouer(string wav)
    {
        var lecture = new ProcessStartInfo(AvecPulseAttribute.Paplay!) { ArgumentList = { "--device=" + Puits, wav } };
        lecture.Environment["PULSE_SERVER"] = Adresse;
        return Process.Start(lecture)!;
    }

    public void Dispose()
    {
        if (_serveur is { HasExited: false })
        {
            _serveur.Kill();
            _serveur.WaitForExit(5000);
        }
        _serveur?.Dispose();
        _serveur = null;
        try { Directory.Delete(_dossier, true); }
        catch (IOException) { }
    }
}

/// <summary>
/// Le son du PC à travers sa console, comme le technicien le demande (FenetreControle.EcouterAsync) :
/// « son » avec SonOpus, l'en-tête puis les trames Opus en blocs, décodées par <see cref="SonOpus.Decodeur"/>.
/// </summary>
public sealed class SonConsoleTests(ServeurPulse pulse) : IClassFixture<ServeurPulse>
{
    internal const int Hz = 440;

    /// <summary>Une demande « son » : l'en-tête et les trames Opus qui le suivent.</summary>
    private static async Task<(Reponse Entete, byte[] Opus)> SonAsync(TechnicienEssai t)
    {
        var entete = await t.EchangerAsync(new Requete { Op = "son", SonOpus = true });
        if (!entete.Ok) return (entete, []);
        using var recu = new MemoryStream();
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await ConsoleProtocole.RecevoirFluxAsync(t.Flux, recu, delai.Token);
        return (entete, recu.ToArray());
    }

    internal static short[] Echantillons(byte[] pcm) =>
        Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, 2 * i)).ToArray();

    internal static double Force(ReadOnlySpan<short> s)
    {
        double somme = 0;
        foreach (var e in s) somme += (double)e * e;
        return s.Length == 0 ? 0 : Math.Sqrt(somme / s.Length);
    }

    /// <summary>L'énergie de <paramref name="s"/> à la fréquence <paramref name="f"/> (Goertzel).</summary>
    internal static double Energie(ReadOnlySpan<short> s, double f)
    {
        var c = 2 * Math.Cos(2 * Math.PI * f / SonOpus.Frequence);
        double a = 0, b = 0;
        foreach (var e in s) (a, b) = (e + c * a - b, a);
        return a * a + b * b - c * a * b;
    }

    /// <summary>Un WAV de <paramref name="secondes"/> s de sinus à 440 Hz, 16 kHz mono 16 bits.</summary>
    internal static string Sinus(int secondes)
    {
        var chemin = Path.Combine(Path.GetTempPath(), $"elnerel-sinus-{Guid.NewGuid():N}.wav");
        var n = SonOpus.Frequence * secondes;
        using var w = new BinaryWriter(File.Create(chemin));
        w.Write("RIFF"u8); w.Write(36 + 2 * n); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(SonOpus.Frequence); w.Write(SonOpus.Frequence * 2);
        w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(2 * n);
        for (var i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * Hz * i / SonOpus.Frequence)));
        return chemin;
    }

    [AvecPulse]
    public async Task Son_rend_des_trames_Opus_silencieuses_puis_le_sinus_joue_sur_la_sortie()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var decodeur = new SonOpus.Decodeur();

        // Rien ne joue : du silence (le moniteur d'un puits au repos ne rend rien du tout), en trames Opus.
        var (r, opus) = await SonAsync(t);
        Assert.True(r.Ok, r.Erreur);
        Assert.Equal(("opus", opus.Length), (r.Codec, (int)r.Taille));
        var silence = Echantillons(decodeur.Decoder(opus));
        Assert.True(Force(silence) < 100, $"force du silence {Force(silence)}");

        var wav = Sinus(3);
        using var lecture = pulse.Jouer(wav);
        try
        {
            var son = new List<short>();
            var fin = DateTime.UtcNow + TimeSpan.FromSeconds(2);
            while (DateTime.UtcNow < fin)
            {
                (r, opus) = await SonAsync(t);
                Assert.True(r.Ok, r.Erreur);
                son.AddRange(Echantillons(decodeur.Decoder(opus)));
            }
            // Les 100 ms les plus fortes : le sinus, reconnu à sa fréquence.
            var fenetre = SonOpus.Frequence / 10;
            var tout = son.ToArray();
            var debut = Enumerable.Range(0, Math.Max(1, tout.Length / fenetre)).Select(i => i * fenetre)
                .MaxBy(i => Force(tout.AsSpan(i, Math.Min(fenetre, tout.Length - i))));
            var fort = tout.AsSpan(debut, Math.Min(fenetre, tout.Length - debut));
            Assert.True(Force(fort) > 2000, $"force du son capte {Force(fort)}");
            Assert.True(Energie(fort, Hz) > 50 * Energie(fort, 1000), "le son capte n'est pas le sinus a 440 Hz");
        }
        finally
        {
            if (!lecture.HasExited) lecture.Kill();
            File.Delete(wav);
        }
    }

    [AvecPulse]
    public async Task Son_sans_serveur_PulseAudio_joignable_echoue_avec_un_motif_et_la_session_continue()
    {
        ServeurPulse.Joindre("unix:" + Path.Combine(Path.GetTempPath(), "elnerel-pulse-absent", "native"));
        try
        {
            await using var t = await TechnicienEssai.SessionAsync();
            var (r, _) = await SonAsync(t);
            Assert.False(r.Ok);
            Assert.StartsWith("son : PulseAudio injoignable", r.Erreur);
            Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
        }
        finally
        {
            ServeurPulse.Joindre(pulse.Adresse);
        }
    }

    [AvecPulse]
    public async Task La_fin_de_session_n_attend_pas_le_son_d_une_sortie_au_repos()
    {
        var t = await TechnicienEssai.SessionAsync();
        var (r, _) = await SonAsync(t);
        Assert.True(r.Ok, r.Erreur);
        var chrono = Stopwatch.StartNew();
        await t.DisposeAsync();
        Assert.True(t.Serveur.IsCompletedSuccessfully, "la session n'a pas fini");
        Assert.True(chrono.Elapsed < TimeSpan.FromSeconds(3), $"fin en {chrono.Elapsed}");
    }

    [AvecPulse]
    public async Task Son_apres_l_arret_de_PulseAudio_echoue_avec_un_motif_au_lieu_de_rendre_du_vide()
    {
        var parti = new ServeurPulse();
        try
        {
            await using var t = await TechnicienEssai.SessionAsync();
            var wav = Sinus(3);
            using (var lecture = parti.Jouer(wav))
            {
                var (r, _) = await SonAsync(t);
                Assert.True(r.Ok, r.Erreur);
                parti.Dispose();
                lecture.WaitForExit(5000);
                File.Delete(wav);
            }
            // La capture voit la fin du serveur ; la demande qui suit la rouvre, en vain.
            Reponse? echec = null;
            for (var i = 0; i < 5 && echec is null; i++)
                if ((await SonAsync(t)).Entete is { Ok: false } e) echec = e;
            Assert.NotNull(echec);
            Assert.StartsWith("son : PulseAudio injoignable", echec.Erreur);
        }
        finally
        {
            parti.Dispose();
            ServeurPulse.Joindre(pulse.Adresse);
        }
    }
}
