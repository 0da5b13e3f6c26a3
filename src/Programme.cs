using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace ValnoMex
{
    /// <summary>
    /// Le point d'entrée : installe ou retire le service, importe un fichier client OpenVPN,
    /// démarre ou arrête le service, ou tourne comme service quand Windows le lance.
    /// </summary>
    internal static class Programme
    {
        // Les connexions que le service accepte.
        public static readonly string[] Choix = { "yannick", "openvpn" };

        public static readonly string DossierPrive = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoMex");
        public static readonly string FichierEtat = Path.Combine(DossierPrive, "etat.json");
        public static readonly string FichierOpenVpn = Path.Combine(DossierPrive, "openvpn.ovpn");
        // L'utilisateur et le mot de passe, une ligne chacun, que nomme l'auth-user-pass de FichierOpenVpn.
        public static readonly string FichierIdentifiants = Path.Combine(DossierPrive, "identifiants.txt");
        // openvpn.exe, tapctl.exe et pilote\win10 ou win11\ovpn-dco.inf, à côté de ValnoMex.exe.
        public static readonly string DossierOpenVpn = Path.Combine(
            Path.GetDirectoryName(typeof(Programme).Assembly.Location), "openvpn");

        // Les réglages WireGuard d'une connexion.
        public static string FichierReglages(string choix)
        {
            return Path.Combine(DossierPrive, choix + ".conf");
        }

        // Les sites à contourner, de args[debut] à la fin : des noms de domaine seulement.
        public static string[] Sites(string[] args, int debut)
        {
            string[] sites = args.Skip(debut).ToArray();
            foreach (string site in sites)
            {
                if (!Regex.IsMatch(site, @"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+\z"))
                    throw new FichierRefuse("site " + site);
            }
            return sites;
        }

        static int Main(string[] args)
        {
            try
            {
                string verbe = args.Length > 0 ? args[0] : "";
                if (verbe == "installer")
                {
                    Directory.CreateDirectory(DossierPrive);
                    PiloteOpenVpn.Installer(DossierOpenVpn);
                    Services.Inscrire("ValnoMex", "ValnoMex", "\"" + typeof(Programme).Assembly.Location + "\"");
                }
                else if (verbe == "desinstaller")
                {
                    Services.Desinscrire("ValnoMex");
                    PiloteOpenVpn.Retirer(DossierOpenVpn);
                }
                else if (verbe == "importer")
                {
                    if (args.Length != 2 && args.Length != 4)
                        throw new ArgumentException("usage : importer <fichier.ovpn> [<utilisateur> <mot de passe>]");
                    bool auth;
                    string texte = ConfigOpenVpn.Nettoyer(File.ReadAllText(args[1]), FichierIdentifiants, out auth);
                    if (auth && args.Length != 4)
                        throw new ArgumentException("ce fichier demande un utilisateur et un mot de passe");
                    Directory.CreateDirectory(DossierPrive);
                    File.WriteAllText(FichierOpenVpn, texte);
                    if (auth) File.WriteAllText(FichierIdentifiants, args[2] + "\r\n" + args[3] + "\r\n");
                }
                else if (verbe == "demarrer" || verbe == "arreter")
                {
                    using (ServiceController service = Services.Ouvrir("ValnoMex"))
                    {
                        if (service == null) throw new InvalidOperationException("service ValnoMex non installé");
                        // Les arguments qui suivent le verbe arrivent à OnStart.
                        if (verbe == "demarrer") service.Start(args.Skip(1).ToArray());
                        else service.Stop();
                    }
                }
                else
                {
                    // Lancé par le gestionnaire de services de Windows.
                    ServiceBase.Run(new ServiceVpn());
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
