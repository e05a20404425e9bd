// Espaces de noms que des fichiers importent sans qu'aucun type n'y soit encore déclaré :
// les types du protocole (Requete, Reponse...) vivent dans ElneRel.Relais, comme le montrent les
// alias « using Requete = ElneRel.Relais.Requete ». Déclarer l'espace suffit à ces imports.
namespace ElneRel.Protocole { }
