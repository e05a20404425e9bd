namespace ElneRel.Relais;

/// <summary>Informations sur le PC, rendues par l'opération <c>info</c>.</summary>
public sealed record InfoSysteme
{
    /// <summary>Nom de la machine.</summary>
    public string Machine { get; init; } = "";

    /// <summary>Domaine de l'utilisateur.</summary>
    public string Domaine { get; init; } = "";

    /// <summary>Utilisateur de la session.</summary>
    public string Utilisateur { get; init; } = "";

    /// <summary>Système d'exploitation, lisible.</summary>
    public string Os { get; init; } = "";

    /// <summary>Version du noyau.</summary>
    public string Noyau { get; init; } = "";

    /// <summary>Cadre .NET qui fait tourner la console.</summary>
    public string Cadre { get; init; } = "";

    /// <summary>Runtimes .NET partagés installés.</summary>
    public List<string> RuntimesNet { get; init; } = [];

    /// <summary>Disques du PC.</summary>
    public List<Disque> Disques { get; init; } = [];

    /// <summary>Interfaces réseau du PC.</summary>
    public List<Reseau> Reseaux { get; init; } = [];

    /// <summary>Un disque : nom (<c>C:\</c>, point de montage), format et place en Mo.</summary>
    public sealed record Disque
    {
        public string Nom { get; init; } = "";
        public string Format { get; init; } = "";
        public long LibreMo { get; init; }
        public long TotalMo { get; init; }
    }

    /// <summary>Une interface réseau : nom, état et adresses.</summary>
    public sealed record Reseau
    {
        public string Nom { get; init; } = "";
        public string Etat { get; init; } = "";
        public List<string> Adresses { get; init; } = [];
    }
}
