using System.Security.Cryptography;
using System.Security.Principal;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// Cote personne : l'interface se branche au canal du service et relaie son activite.
internal static class InterfacePersonne
{
    public static void Demarrer()
    {
        var distante = new InterfaceDistante(ModeClient.Canal ?? "ElneRelClient-Interface", null, null);
        distante.Activer();
        distante.Activite += Aide.Relayer;
        // Quand l'agent libere l'interface, la bulle ne reste pas accrochee : elle rend l'ecran au lieu de l'emprisonner.
        distante.Refusee += _ => Dispatcher.UIThread.Post(() => Environment.Exit(0));
        distante.TournerAsync(CancellationToken.None);

        _ = Task.Run(TransfererCleAsync);
        // Sans nouvelle de l'agent depuis une minute, et le service arrete, l'interface se ferme.
        _ = Task.Run(async () =>
        {
            var dernierMot = Environment.TickCount64;
            while (true)
            {
                await Task.Delay(10000).ConfigureAwait(false);
                if (distante.Connectee) dernierMot = Environment.TickCount64;
                else if (Environment.TickCount64 - dernierMot > 60000 && OperatingSystem.IsWindows() && !ServiceClient.Actif()) Environment.Exit(0);
            }
        });
    }

    /// Tente le transfert de la cle vers le service, une fois par minute, tant que le fichier existe.
    private static async Task TransfererCleAsync()
    {
        var cle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneRel", "cle-pc.pem");
        var signe = false;
        for (var essai = 0; essai < 60 && File.Exists(cle); essai++)
        {
            try
            {
                // La signature n'est apposee qu'une fois : au-dela, on ne fait que relancer le transfert.
                var reponse = ChiffrementBout.TransfererVersService(!signe);
                if (reponse is not null) { signe = true; Aide.Relayer($"{DateTime.Now:HH:mm}  {reponse}"); }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or CryptographicException) { }
            await Task.Delay(TimeSpan.FromMinutes(1)).ConfigureAwait(false);
        }
    }
}
