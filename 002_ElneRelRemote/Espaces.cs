// Espaces de noms que des fichiers de l'application importent sans qu'aucun type n'y soit
// déclaré : les types qu'ils utilisent vivent dans ElneRel.Relais et ElneRel.Remote.
// Déclarer l'espace suffit à ces imports.
namespace ElneRel.Protocole { }
namespace ElneRel.Protocole.Commandes { }
namespace ElneRel.Remote.Modeles { }
namespace ElneRel.Interface { }
namespace ElneRel.Modeles { }
namespace ElneRel.RelaisCommun { }
