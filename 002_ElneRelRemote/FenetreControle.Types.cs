using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    // Fichiers pris localement avant l'envoi : chemins réels, fichiers sans chemin, ou l'erreur rencontrée.
    private sealed record CopieLocale(List<string> Reels, List<IStorageFile> Virtuels, string Erreur);

    private sealed record DossiersFichiers(List<string> Favoris, List<string> Recents);

    private sealed record ImageRecue(Reponse R, MemoryStream Donnees, long Recue);

    // Une liaison de flux : les envois y sont sérialisés et datés, tout comme la dernière réception.
    private sealed class LiaisonFlux(LiaisonConsole liaison)
    {
        private readonly SemaphoreSlim _envoi = new(1, 1);
        private long _dernierEnvoi = Stopwatch.GetTimestamp();
        private long _dernierRecu = Stopwatch.GetTimestamp();
        private long _plusVieille;

        public volatile bool PingCompris;
        public volatile bool Muette;

        public LiaisonConsole Liaison => liaison;

        public TimeSpan DepuisEnvoi => Stopwatch.GetElapsedTime(Interlocked.Read(ref _dernierEnvoi));

        public TimeSpan DepuisReception => Stopwatch.GetElapsedTime(Interlocked.Read(ref _dernierRecu));

        public void Recu() => Interlocked.Exchange(ref _dernierRecu, Stopwatch.GetTimestamp());

        public void PlusVieille(long recue) => Interlocked.Exchange(ref _plusVieille, recue);

        // Retard, en millisecondes, de la plus vieille image encore en attente (0 s'il n'y en a pas).
        public int Retard
        {
            get
            {
                var plusVieille = Interlocked.Read(ref _plusVieille);
                if (plusVieille <= 0) return 0;
                return (int)Math.Min(int.MaxValue, Stopwatch.GetElapsedTime(plusVieille).TotalMilliseconds);
            }
        }

        public async Task EnvoyerAsync(Requete requete, CancellationToken jeton)
        {
            await _envoi.WaitAsync(jeton);
            try
            {
                await liaison.EnvoyerSeulAsync(requete, jeton);
                Interlocked.Exchange(ref _dernierEnvoi, Stopwatch.GetTimestamp());
            }
            finally
            {
                _envoi.Release();
            }
        }
    }

    internal sealed record TuileDecodee(int X, int Y, int L, int H, byte[] Pixels);
}
