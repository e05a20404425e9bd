namespace ElneRel.Relais;

// Le code de ce pc, fine façade autour de l'état déjà tenu par AssistancePonctuelle.
public sealed class CodePc : ICodePc
{
    public string Code => AssistancePonctuelle.Code;
    public string Blocage => AssistancePonctuelle.Blocage;
    public bool InterventionEnCours => AssistancePonctuelle.InterventionEnCours;

    public void Tirer(bool revoquer, bool remettreEssais) => AssistancePonctuelle.NouveauCode(revoquer, remettreEssais);
    public bool Choisir(string chiffres) => AssistancePonctuelle.DefinirCode(chiffres);
    public void Retirer() => AssistancePonctuelle.RetirerCode();
}
