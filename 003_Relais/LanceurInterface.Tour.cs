using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ElneRel.Relais;

public sealed partial class LanceurInterface
{
    /// <summary>Un tour du lanceur : surveille l'interface en marche, note ses départs, la relance au
    /// besoin après la pause des échecs.</summary>
    [SupportedOSPlatform("windows")]
    private void Tour()
    {
        var maintenant = Environment.TickCount64;
        if (maintenant < _pauseJusqua) return;
        if (_interface is { HasExited: false })
        {
            if (Connectee())
            {
                _connecteeVue = true;
                _echecs = 0;
                Resolu();
            }
            else if (!_connecteeVue && maintenant - _lanceA > ConnexionMax.TotalMilliseconds)
                Signaler($"l'interface (processus {Pid}) ne s'est pas connectee a l'agent en {ConnexionMax.TotalSeconds:0} s", alerter: true);
            return;
        }
        if (_interface is not null)
        {
            var code = _interface.ExitCode;
            _sorties.Enqueue(maintenant);
            Oublier();
            if (TropDArrets(_sorties, maintenant))
            {
                _echecs++;
                _pauseJusqua = maintenant + (long)Pause(_echecs).TotalMilliseconds;
                Signaler($"l'interface s'arrete sans cesse ({_sorties.Count} departs en dix minutes, dernier code {code})", alerter: true);
                return;
            }
        }
        var info = new ProcessStartInfo(_executable) { UseShellExecute = false };
        info.ArgumentList.Add("--interface");
        if (_canal is not null)
        {
            info.ArgumentList.Add("--canal");
            info.ArgumentList.Add(_canal);
        }
        _interface = Process.Start(info) ?? throw new InvalidOperationException("l'interface ne s'est pas lancee");
        using (var soi = WindowsIdentity.GetCurrent()) _compte = soi.User;
        Volatile.Write(ref _pid, _interface.Id);
        _lanceA = maintenant;
        _connecteeVue = false;
        _noter($"interface de la personne lancee pour la session {_session} (processus {_interface.Id})");
    }
}
