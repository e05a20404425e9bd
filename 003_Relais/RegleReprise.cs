/*
 * Classifies failures of a relay connection into causes, turns each cause into a user-facing
 * message, and runs a retry loop with a fixed backoff schedule. Classer maps an exception, plus an
 * optional session end reason, to a Cause, and falls back to ClasserMessage's text matching for
 * other InvalidOperationException messages. ExecuterAsync runs a work delegate and asks a
 * caller-supplied classifier for the cause of each failure. It waits per Delais only for causes
 * Automatique accepts, and ends with an Issue record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRel.Relais;

public static class RegleReprise
{
    public const string MessageConnexionPerdue = "Connexion au serveur perdue (serveur redémarré ou réseau coupé)";
    public const string MessagePcAbsent = "Le PC n'est plus joignable (éteint, hors ligne, ou en train de se reconnecter)";
    public const string MessageSessionExpiree = "Session de support terminée (8 h sans activité) : reconnectez-vous";
    public const string MessageSessionTerminee = "Session fermée par le serveur : reconnectez-vous";
    public const string MessageDeconnecte = "Vous vous êtes déconnecté";
    public const string MessageCodeRefuse = "Code refusé par le PC (révoqué ou remplacé par la personne) : demandez le nouveau code";

    private const string MessageCodeChange = "La personne a changé le code : demandez le nouveau code pour ouvrir les fichiers ou vous reconnecter";

    /// <summary>
    /// Backoff schedule indexed by attempt number minus one; with ten entries, an automatic cause
    /// gets at most ten waits before the loop gives up.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Delais =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(1),
    ];

    /// <summary>
    /// Tentative is 1-based: 3 gives 30 s, while 0 or 11 gives null, which ExecuterAsync reads as
    /// the end of automatic retries.
    /// </summary>
    public static TimeSpan? Delai(int tentative)
    {
        if (tentative < 1 || tentative > Delais.Count)
            return null;
        return Delais[tentative - 1];
    }

    public static bool Automatique(Cause cause) =>
        cause is Cause.ConnexionPerdue or Cause.PcAbsent;

    /// <summary>
    /// CodeRefuse, RefusPersonne and Autre are left out, so the caller is not told to open a new
    /// connection for them.
    /// </summary>
    public static bool Reconnecter(Cause cause) =>
        cause is Cause.ConnexionPerdue or Cause.PcAbsent or Cause.SessionExpiree or Cause.SessionTerminee;

    public static bool Liaison(Cause cause) => cause != Cause.Autre;

    /// <summary>
    /// SessionAbsenteException derives from InvalidOperationException, so it must be matched first
    /// to use its own Raison. The "pas de session" case relies on the fin supplied by the caller.
    /// OperationCanceledException counts as a lost connection here, but ExecuterAsync rethrows it
    /// before classifying when the caller's token was cancelled.
    /// </summary>
    public static Cause Classer(Exception e, FinSession fin = FinSession.Aucune)
    {
        return e switch
        {
            SessionAbsenteException absente => CauseFin(absente.Raison),
            InvalidOperationException invalide when invalide.Message.StartsWith("pas de session", StringComparison.Ordinal) => CauseFin(fin),
            ObjectDisposedException => Cause.ConnexionPerdue,
            InvalidOperationException invalide => ClasserMessage(invalide.Message),
            IOException or SocketException or TimeoutException or AuthenticationException or OperationCanceledException => Cause.ConnexionPerdue,
            _ => Cause.Autre,
        };
    }

    /// <summary>
    /// Aucune and Refusee both fall through to SessionTerminee.
    /// </summary>
    private static Cause CauseFin(FinSession fin) => fin switch
    {
        FinSession.Expiree => Cause.SessionExpiree,
        FinSession.Deconnexion => Cause.Deconnecte,
        _ => Cause.SessionTerminee,
    };

    /// <summary>
    /// Case-insensitive substring checks in a fixed order where the first match wins: a message
    /// holding both an 8 h expiry phrase and "session refusee" is classed SessionExpiree.
    /// </summary>
    public static Cause ClasserMessage(string message)
    {
        bool Contient(string s) => message.Contains(s, StringComparison.OrdinalIgnoreCase);

        if (Contient("session limitée terminée (8 h sans activité) : se reconnecter") || Contient("8 h sans activit"))
            return Cause.SessionExpiree;
        if (Contient("session expiree ou inconnue") || Contient("session refusee"))
            return Cause.SessionTerminee;
        if (Contient("Connexion refusée par la personne") || Contient("La personne utilise ce PC"))
            return Cause.RefusPersonne;
        if (Contient("client absent"))
            return Cause.PcAbsent;
        if (Contient("ferme la liaison sans repondre") || Contient("flux de donnees interrompu") || Contient("reponse vide de la console"))
            return Cause.ConnexionPerdue;
        if (Contient("session limitée au support par ID et code : cette opération demande une connexion avec le code d'authentification"))
            return Cause.Autre;
        if (Contient(MessageCodeChange) || AssistancePonctuelle.CodeRefuse(message) || Contient("Code expiré : demandez un nouveau code") || Contient("reconnexion sans code refusee"))
            return Cause.CodeRefuse;
        return Cause.Autre;
    }

    /// <summary>
    /// For CodeRefuse, the raw text picks between the code-changed wording and the generic refusal.
    /// RefusPersonne and Autre pass the raw text through unchanged.
    /// </summary>
    public static string Message(Cause cause, string brut) => cause switch
    {
        Cause.ConnexionPerdue => MessageConnexionPerdue,
        Cause.PcAbsent => MessagePcAbsent,
        Cause.SessionExpiree => MessageSessionExpiree,
        Cause.SessionTerminee => MessageSessionTerminee,
        Cause.Deconnecte => MessageDeconnecte,
        Cause.CodeRefuse => brut.Contains(MessageCodeChange, StringComparison.Ordinal) ? MessageCodeChange : MessageCodeRefuse,
        _ => brut,
    };

    public static string EtatReconnexion(int tentative) => $"Reconnexion… (tentative {tentative})";

    /// <summary>
    /// Rounds the remaining time up: 90 s shows "2 min", 59.2 s shows "60 s", and anything under a
    /// second shows "1 s". Causes without a fixed message contribute an empty prefix, since the raw
    /// text is "".
    /// </summary>
    public static string DetailReconnexion(Cause cause, TimeSpan reste)
    {
        string attente = reste.TotalSeconds >= 60
            ? $"{(int)Math.Ceiling(reste.TotalMinutes)} min"
            : $"{Math.Max(1, (int)Math.Ceiling(reste.TotalSeconds))} s";
        return Message(cause, "") + " · nouvel essai dans " + attente;
    }

    /// <summary>
    /// Essais above Delais.Count, for example 11 after ten waits, means the schedule ran out, so
    /// the abandon suffix is added.
    /// </summary>
    public static string MessageAbandon(Cause cause, int essais)
    {
        if (!Automatique(cause) || essais <= Delais.Count)
            return Message(cause, "");
        return $"{Message(cause, "")} : reprise automatique abandonnée après {essais} essais";
    }

    /// <summary>
    /// Essai is zero-based and is passed to travail. Issue.Essais counts attempts, hence essai + 1.
    /// Dormir defaults to Task.Delay observing jeton.
    /// </summary>
    public static async Task<Issue> ExecuterAsync(
        Func<int, Task> travail,
        Func<Exception, Cause> classer,
        CancellationToken jeton,
        Action<int, Cause, TimeSpan> avant = null,
        Func<TimeSpan, CancellationToken, Task> dormir = null)
    {
        dormir ??= (delai, j) => Task.Delay(delai, j);

        for (int essai = 0; ; essai++)
        {
            try
            {
                await travail(essai);
                return new Issue(true, Cause.Autre, null, false, essai + 1);
            }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                Cause cause = classer(e);
                // A non-automatic cause gets null and ends the loop at once. An automatic one ends
                // when Delai runs past the schedule.
                TimeSpan? delai = Automatique(cause) ? Delai(essai + 1) : null;
                if (delai is not TimeSpan attente)
                {
                    return new Issue(
                        false,
                        cause,
                        Automatique(cause) ? MessageAbandon(cause, essai + 1) : Message(cause, e.Message),
                        Reconnecter(cause),
                        essai + 1);
                }
                avant?.Invoke(essai + 1, cause, attente);
                // The wait runs inside the catch block, so a cancellation thrown by dormir leaves
                // the loop instead of being classified.
                await dormir(attente, jeton);
            }
        }
    }

    /// <summary>
    /// Null or empty on either side counts as different. Otherwise trimmed, case-insensitive
    /// equality applies, so " Abc " matches "abc".
    /// </summary>
    public static bool MemeCompte(string avant, string apres)
    {
        if (string.IsNullOrEmpty(avant) || string.IsNullOrEmpty(apres))
            return false;
        return string.Equals(avant.Trim(), apres.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Message is null on success. Reconnecter tells the caller whether a new connection attempt is
    /// worth offering.
    /// </summary>
    public sealed record Issue(bool Reussi, Cause Cause, string Message, bool Reconnecter, int Essais);

    public enum Cause
    {
        ConnexionPerdue = 0,
        PcAbsent = 1,
        SessionExpiree = 2,
        SessionTerminee = 3,
        Deconnecte = 4,
        CodeRefuse = 5,
        RefusPersonne = 6,
        Autre = 7,
    }

    public enum FinSession
    {
        Aucune = 0,
        Expiree = 1,
        Refusee = 2,
        Deconnexion = 3,
    }
}

/// <summary>
/// Carries the session end reason, so Classer maps it through CauseFin instead of parsing the
/// message text.
/// </summary>
public sealed class SessionAbsenteException : InvalidOperationException
{
    public SessionAbsenteException(string message, RegleReprise.FinSession raison) : base(message)
    {
        Raison = raison;
    }

    public RegleReprise.FinSession Raison { get; }
}
