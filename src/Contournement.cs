using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValnoMex
{
    /// <summary>
    /// Envoie les sites choisis hors du tunnel : une route hôte par adresse
    /// trouvée, par l'interface et la passerelle relevées à la construction.
    /// Les noms se résolvent de nouveau toutes les 30 s.
    /// </summary>
    internal sealed class Contournement
    {
        // Plafond du nombre d'adresses retenues, pour ne pas remplir la table
        // de routage.
        private const int MaxRoutes = 500;

        private readonly string[] noms;
        private readonly bool chemin4;
        private readonly bool chemin6;
        private readonly ulong luid4;
        private readonly ulong luid6;
        private readonly IPAddress passerelle4;
        private readonly IPAddress passerelle6;

        // Les lignes de routage posées, par adresse ; IntPtr.Zero pour une
        // adresse dont la route a été refusée.
        private readonly Dictionary<string, IntPtr> routes = new Dictionary<string, IntPtr>();
        private readonly object verrou = new object();
        private Timer minuterie;
        private bool ferme;
        private int enCours; // la remise en place se fait une fois à la fois

        /// <summary>
        /// The interface and gateway are read once, here. Read after the tunnel's two half default
        /// routes exist, they would point into the tunnel. A family whose probe fails gets no
        /// bypass routes at all.
        /// </summary>
        public Contournement(string[] sites)
        {
            // Chaque domaine donne aussi son « www. ».
            noms = sites.SelectMany(s => new[] { s, "www." + s }).ToArray();
            int erreur;
            chemin4 = Tunnel.Chemin(IPAddress.Parse("1.1.1.1"), out luid4, out passerelle4, out erreur);
            chemin6 = Tunnel.Chemin(IPAddress.Parse("2606:4700:4700::1111"), out luid6, out passerelle6, out erreur);
        }

        public void Demarrer()
        {
            lock (verrou)
            {
                if (!ferme)
                {
                    // Kept in a field so the timer is not collected while it runs. The first pass
                    // comes after 1 s, then one every 30 s. The closed test under the lock means a
                    // call after Fermer starts nothing.
                    minuterie = new Timer(delegate { Relire(); }, null, 1000, 30000);
                }
            }
        }

        private void Relire()
        {
            // A pass that outlasts the 30 s period makes the next tick return here instead of
            // running beside it.
            if (Interlocked.Exchange(ref enCours, 1) == 1)
            {
                return;
            }
            try
            {
                foreach (string nom in noms)
                {
                    IPAddress[] adresses;
                    try
                    {
                        adresses = Dns.GetHostAddresses(nom);
                    }
                    catch (Exception)
                    {
                        // A name that fails to resolve is simply tried again on the next tick.
                        continue;
                    }
                    foreach (IPAddress ip in adresses)
                    {
                        Ajouter(ip);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Reset in finally so that an exception cannot leave every later tick skipped.
                Interlocked.Exchange(ref enCours, 0);
            }
        }

        private void Ajouter(IPAddress ip)
        {
            bool v6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            if (v6 ? !chemin6 : !chemin4)
            {
                return;
            }
            // Les adresses de bouclage et non spécifiées ne se routent pas.
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            {
                return;
            }
            if (v6 && (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast))
            {
                return;
            }
            // Le numéro de portée est enlevé : la clé et la route se font sans lui.
            if (v6)
            {
                ip = new IPAddress(ip.GetAddressBytes());
            }
            string cle = ip.ToString();
            IntPtr ligne;
            // La décision et la pose tiennent ensemble sous le verrou : une
            // fermeture ne peut pas se glisser entre le test et la pose.
            lock (verrou)
            {
                // Refused addresses also count toward MaxRoutes. An address already present, even
                // a refused one, is never tried again.
                if (ferme || routes.ContainsKey(cle) || routes.Count >= MaxRoutes)
                {
                    return;
                }
                // La route passe par l'interface et la passerelle d'avant le tunnel.
                ligne = Tunnel.LigneRoute(v6 ? luid6 : luid4, ip, v6 ? 128 : 32, v6 ? passerelle6 : passerelle4);
                if (Tunnel.CreerRoute(ligne) == 0)
                {
                    routes[cle] = ligne;
                }
                else
                {
                    Marshal.FreeHGlobal(ligne);
                    // Inscrite pour ne pas être retentée à chaque tour.
                    routes[cle] = IntPtr.Zero;
                }
            }
        }

        public void Fermer()
        {
            lock (verrou)
            {
                ferme = true;
                if (minuterie != null)
                {
                    minuterie.Dispose();
                }
                minuterie = null;
                foreach (IntPtr ligne in routes.Values)
                {
                    if (ligne == IntPtr.Zero)
                    {
                        continue;
                    }
                    // A failed removal is swallowed so the remaining routes are still removed and
                    // every row is freed.
                    try { Tunnel.EnleverRoute(ligne); } catch (Exception) { }
                    Marshal.FreeHGlobal(ligne);
                }
                routes.Clear();
            }
        }
    }
}
