/*
 * Answers one directory request on an open stream: it lists entries, returns recent history, edits
 * or forgets an entry, or links the caller to a PC tunnel that is waiting. For a link, the target
 * PC is found under _verrou by support code, by key or by machine name. Its reserved session is
 * claimed from _reserve, and a mode byte plus optional headers are written to the tunnel. PompeTcp
 * then relays bytes both ways until either side stops. History lines, activity timestamps and
 * statistics surround the link, and the finally block releases the tunnel only when a session was
 * actually claimed.
 */
using ElneRel.Protocole;
using static ElneRel.Relais.Comptes;

namespace ElneRel.Relais;

public sealed partial class AnnuaireConcentrateur
{
    /// <summary>
    /// A null qui stands for the SSH tunnel caller. It gets the unfiltered list from Liste and the
    /// full history.
    /// </summary>
    public async Task TraiterAsync(Stream flux, Requete r, CancellationToken jeton, Comptes.Identite? qui = null)
    {
        var nom = qui?.Nom ?? "tunnel SSH";
        var nomEntreprise = "valtavio";
        SessionDisponible? session = null;
        var debut = DateTime.UtcNow;
        long liaison = 0;
        try
        {
            if (r?.Op == "annuaire")
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true,
                    Fiches = qui == null || Personnel == null ? Liste(qui) : Personnel.Appliquer(qui, Liste(qui)) }, jeton);
                return;
            }
            if (r?.Op == "historique")
            {
                string texte;
                using (_verrouHistorique.EnterScope())
                {
                    var toute = qui == null || ElneRel.Relais.Comptes.Range(qui, qui.Entreprise);
                    // When toute is false, each line must pass DansPérimètre for qui. Only the
                    // last 200 matching lines are kept, joined with newline characters.
                    texte = string.Join('\n', Stockage.Courant.Lignes(FichierHistorique).Where(l => toute || ElneRel.Relais.Comptes.DansPérimètre(l, qui!)).TakeLast(200));
                }
                await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, SortieStandard = texte }, jeton);
                return;
            }
            if (r?.Op is "fiche" or "oublier")
            {
                // Modifier returns a refusal message or null. A non-null value becomes a failure
                // response.
                await ConsoleProtocole.EcrireReponseAsync(flux, (Modifier(r, qui) is { } refusFiche) ? Reponse.Echec(refusFiche) : new Reponse { Ok = true }, jeton); return;
            }
            // Any other operation, or "relier" with an empty target, gets the unknown-operation
            // failure.
            if (r?.Op != "relier" || string.IsNullOrEmpty(r.Texte))
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("annuaire : operation inconnue"), jeton);
                return;
            }
            string? cleAncien = null;
            // assistance ponctuelle par code : le code est cherche avant l'ID dans les PC vus
            var codeUsager = AssistancePonctuelle.Normaliser(r.Texte);
            var aCodeUsager = codeUsager != null;
            var pc = r.Texte;
            string? pcCode = null;
            Vu? vuCode = null;
            var codeActif = false;
            using (_verrou.EnterScope())
            {
                if (codeUsager != null)
                {
                    // FirstOrDefault on the tuple yields (null, null) when nothing matches, which
                    // leaves pcCode and vuCode null.
                    var trouve = _vus.Where(v => v.Value.Id == codeUsager).Select(v => (c: v.Key, v: v.Value)).FirstOrDefault();
                    (pcCode, vuCode) = trouve;
                }
                else if (!_vus.TryGetValue(r.Texte, out vuCode))
                {
                    // Used only when r.Texte is not a key: a case-insensitive machine-name match,
                    // limited to PCs that are Visible to qui.
                    var trouve = _vus.Where(v => string.Equals(v.Value.Machine, r.Texte, StringComparison.OrdinalIgnoreCase) && Visible(v.Key, v.Value, qui)).Select(v => (c: v.Key, v: v.Value)).FirstOrDefault();
                    (pcCode, vuCode) = trouve;
                }
                else pcCode = r.Texte;
                // A code match skips Visible, while key and name matches must be visible. With a
                // code and no matching PC, codeActif is true, cleAncien stays null, and the
                // request fails at the Reclamer check.
                codeActif = aCodeUsager || vuCode is { } actif && Visible(pcCode!, actif, qui);
                if (vuCode != null && codeActif)
                {
                    _cle.TryGetValue(pcCode!, out cleAncien);
                    nomEntreprise = EntrepriseDe(vuCode);
                    pc = pcCode!;
                }
            }
            // A limited account may link only through a support code.
            if (qui?.Limite != null && codeUsager == null) { await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("session limitée au support par ID et code : cette opération demande une connexion avec le code d'authentification"), jeton); return; }
            // Reclamer takes the waiting session out of the reserve. If there is no key or the
            // claim fails, the caller gets SansLiaison's message.
            if (cleAncien == null || !_reserve.Reclamer(cleAncien, out var disponible, out _))
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(SansLiaison(r.Texte, codeActif)), jeton);
                return;
            }
            DateTime? limiteId = null;
            if (qui?.Limite is { } limiteQui)
            {
                string? cause;
                // A limited session needs both a PC that supports limit rules and a ticket from
                // BilletLimite. If either is missing, the claimed session is returned with Deposer
                // so it stays available.
                if (disponible.ReglesLimite)
                {
                    limiteId = Comptes?.BilletLimite(limiteQui);
                    cause = limiteId == null ? "session limitée terminée (8 h sans activité) : se reconnecter" : null;
                }
                else cause = "Ce PC doit être mis à jour pour le support sans code d'authentification";
                if (cause != null)
                {
                    _reserve.Deposer(cleAncien, disponible);
                    if (!disponible.ReglesLimite) Historiser($"{nom} (session sans code) : PC {pc} (ID {codeUsager}) trop ancien pour le support sans code", nomEntreprise);
                    await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(cause), jeton);
                    return;
                }
            }
            session = disponible;
            // pas d'historique pour les reconnexions : un meme technicien revenu sur le meme PC
            // dans la fenetre n'est pas une nouvelle ouverture
            bool nouvelle;
            using (_verrouHistorique.EnterScope())
            {
                // The key is name|target. The open is new when no earlier activity exists or more
                // than Seance has passed since it.
                nouvelle = !_activite.TryGetValue(nom + "|" + r.Texte, out var dernier) || debut - dernier > Seance;
                _activite[nom + "|" + r.Texte] = debut;
            }
            if (nouvelle && !aCodeUsager)
                Historiser($"{nom} ouvre {r.Texte}", nomEntreprise);
            else if (nouvelle)
            {
                var ligne = $"{nom} ({qui?.Entreprise ?? "valtavio"}) assistance par code sur {pc} (ID {codeUsager})" + (qui?.Limite != null ? " (session sans code d'authentification)" : "") + (r.Commande == "autorisation" ? " (reconnexion sans code, autorisation du code donne plus tot)" : "");
                Historiser(ligne, nomEntreprise);
                // When the caller's company differs from the PC's, the line is also written to the
                // caller's history. A warning is sent if AviserConnexion, checked under _verrou,
                // allows it.
                if (qui != null && !qui.Entreprise.Equals(nomEntreprise, StringComparison.OrdinalIgnoreCase))
                {
                    Historiser(ligne, qui.Entreprise);
                    bool aviser;
                    using (_verrou.EnterScope()) aviser = AviserConnexion(pc, qui);
                    if (aviser) Telegram.Avertir($"🔐 {ligne} : PC de l'entreprise {nomEntreprise}, sans acces sans code", "general");
                }
            }
            // The client receives success before anything is written to the tunnel.
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true }, jeton);
            ReglageAccord? accord;
            lock (_verrou)
            {
                // The admin-forced setting applies only if its Heure is strictly later than the
                // PC's own setting, where a missing setting counts as 0.
                accord = _vus.TryGetValue(pc, out var vu) && ReglageAccord.Lire(vu.AccordAdmin) is { } forcage && forcage.Heure > (ReglageAccord.Lire(vu.Accord)?.Heure ?? 0) ? forcage : null;
            }
            // Byte 3 announces the ASCII settings header that follows.
            if (accord != null) { await session.Tunnel.WriteAsync(new byte[] { 3 }, jeton); await session.Tunnel.WriteAsync(System.Text.Encoding.ASCII.GetBytes(EtatPc.EnTeteReglages(accord)), jeton); }
            // Exactly one mode byte always follows: 2 with the limited-session header, otherwise
            // 0. limiteId has a value here because the limit checks above return unless a ticket
            // was obtained.
            if (qui?.Limite is { } jeton2)
            {
                await session.Tunnel.WriteAsync(new byte[] { 2 }, jeton);
                await session.Tunnel.WriteAsync(System.Text.Encoding.ASCII.GetBytes(SessionLimitee.EnTete(jeton2, limiteId!.Value, Comptes?.AdminPc(jeton2, codeUsager))), jeton);
            }
            else await session.Tunnel.WriteAsync(new byte[1], jeton);
            await session.Tunnel.FlushAsync(jeton);
            // The id returned here is passed to Fin in the finally block. It is 0 when Stats is
            // absent.
            liaison = Stats?.Debut(nom, pc, codeUsager != null) ?? 0;
            long recus = 0;
            // Set only for code-based support by a known account. It also gates the success
            // bookkeeping after the relay.
            var cleCode = codeUsager != null && qui != null ? qui.Login + "|" + pc : null;
            string nomPc;
            using (_verrou.EnterScope()) nomPc = _vus.TryGetValue(pc, out var fiche) ?
                fiche.Nom ?? fiche.Machine ?? pc : pc;
            if (cleCode != null) _parId[cleCode] = DateTime.UtcNow;
            // Cancelling the linked source, whether through the caller's token or through the
            // limited-session registry, calls CoupTunnel so the relay stops.
            using var arret = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            using var surLimitee = qui?.Limite is { } limitee ? Limitees.Inscrire(limitee, arret) : null;
            using var surArret = arret.Token.Register(session.CoupTunnel);
            long derniereNote = 0;
            // Both directions add to recus. The second callback also records the time in
            // derniereNote.
            await PompeTcp.RelayerAsync(flux, session.Tunnel, _tracer, arret.Token,
                p => Interlocked.Add(ref recus, p),
                p => { Interlocked.Add(ref recus, p); Interlocked.Exchange(ref derniereNote, Environment.TickCount64); });
            // Assistance par ID et code réussie : elle ouvre les demandes par code et les PC récents du compte.
            if (cleCode != null && Interlocked.Read(ref recus) >= OctetsAssistanceReussie)
            {
                NoterAssistance(qui!.Login, pc);
                _recentsCode[CleRecent(qui.Login, pc)] = (codeUsager!, nomPc, DateTime.UtcNow + ParIdRecent);
            }
        }
        catch (Exception ex) when (PompeTcp.EstFinNormale(ex) || ex is OperationCanceledException) { }
        catch (Exception ex) { _tracer($"annuaire : {ex.Message}"); }
        finally
        {
            // session is set only after a successful claim and the limit checks, so early failures
            // close nothing.
            if (session != null)
            {
                Stats?.Fin(liaison);
                var duree = DateTime.UtcNow - debut;
                // Resets the activity time to the end of the link, so the reconnection window
                // counts from the disconnect.
                using (_verrouHistorique.EnterScope()) _activite[nom + "|" + r.Texte] = DateTime.UtcNow;
                // Only long links log a closing line. For example, 125 s is written as "2 min 5
                // s".
                if (duree >= LiaisonLongue)
                    Historiser($"{nom} ferme {r.Texte} apres {(int)duree.TotalMinutes} min {duree.Seconds} s", nomEntreprise);
                await session.Tunnel.DisposeAsync();
                PompeTcp.Fermer(session.Socket);
            }
        }
    }
}
