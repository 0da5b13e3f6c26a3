using System;

namespace ValnoMex
{
    /// <summary>
    /// Refus d'un fichier ou d'une valeur venus de l'utilisateur ; le message en donne la raison.
    /// </summary>
    public sealed class FichierRefuse : Exception
    {
        public FichierRefuse(string raison) : base(raison)
        {
        }
    }
}
