/*
 * Brings up a WireGuard tunnel on Windows by loading the engine DLL's exports as delegates and
 * driving the IP Helper API through hand-filled native rows. Ouvrir runs the whole sequence under
 * one lock: resolve the server, pin a host route to it over the current path, create the adapter,
 * give it addresses, routes, interface settings and name servers, then push the binary
 * configuration block and switch the adapter on. Statistiques reads that same block back from the
 * engine at fixed offsets, and Fermer takes down the adapter and the server route. The static row
 * builders LigneRoute, CreerRoute, EnleverRoute and Chemin are also what Contournement uses for
 * its per-address bypass routes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValnoMex
{
    /// <summary>
    /// Montage du tunnel avec le moteur WireGuard (wireguard.dll) : la carte
    /// réseau, son adresse, ses routes, ses serveurs de noms, le chiffrement et
    /// le passage des paquets.
    ///
    /// La configuration du moteur est un bloc binaire : d'abord un bloc fixe
    /// (clé privée, port), puis un bloc par pair. Les adresses du serveur se
    /// mettent au format sockaddr.
    /// </summary>
    internal sealed class Tunnel
    {
        // Les valeurs des familles d'adresses du bloc de configuration.
        private const ushort AF_INET = 2;
        private const ushort AF_INET6 = 23;

        // L'identifiant fixe de la carte réseau du tunnel.
        private static readonly Guid NumeroCarte =
            new Guid("6c8f3a2e-51b7-4d0e-9a3c-2f7e1b5d9c41");

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string chemin, IntPtr reserve, uint options);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string nom);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate IntPtr CreerCarte(
            [MarshalAs(UnmanagedType.LPWStr)] string nom,
            [MarshalAs(UnmanagedType.LPWStr)] string type,
            ref Guid numero);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void FermerCarte(IntPtr carte);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void LuidCarte(IntPtr carte, out ulong luid);

        /// <summary>
        /// SetLastError on these delegates lets Marshal.GetLastWin32Error report the engine's
        /// failure code after a false return, which Ouvrir puts into its Win32Exception.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        private delegate bool ReglerCarte(IntPtr carte, byte[] config, uint taille);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        private delegate bool LireCarte(IntPtr carte, byte[] config, ref uint taille);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        private delegate bool EtatCarte(IntPtr carte, int etat);

        private readonly CreerCarte creer;
        private readonly FermerCarte fermer;
        private readonly LuidCarte luidDe;
        private readonly ReglerCarte regler;
        private readonly LireCarte lire;
        private readonly EtatCarte etat;
        private readonly object verrou = new object();
        /// <summary>
        /// Zero means no adapter is open: Ouvrir sets it, Fermer resets it, and Statistiques
        /// returns zeros while it stays zero.
        /// </summary>
        private IntPtr carte = IntPtr.Zero;

        // La route vers le serveur, gardée pour l'enlever à la fermeture.
        private IntPtr routeServeur = IntPtr.Zero;

        /// <summary>
        /// All six engine exports are resolved at construction, so a missing DLL or a missing
        /// export fails here with a Win32Exception rather than partway through Ouvrir.
        /// </summary>
        public Tunnel(string dossier)
        {
            IntPtr module = LoadLibraryEx(System.IO.Path.Combine(dossier, "wireguard.dll"),
                IntPtr.Zero, 0x00000008); // LOAD_WITH_ALTERED_SEARCH_PATH
            if (module == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "wireguard.dll introuvable");
            }
            creer = Fonction<CreerCarte>(module, "WireGuardCreateAdapter");
            fermer = Fonction<FermerCarte>(module, "WireGuardCloseAdapter");
            luidDe = Fonction<LuidCarte>(module, "WireGuardGetAdapterLUID");
            regler = Fonction<ReglerCarte>(module, "WireGuardSetConfiguration");
            lire = Fonction<LireCarte>(module, "WireGuardGetConfiguration");
            etat = Fonction<EtatCarte>(module, "WireGuardSetAdapterState");
        }

        /// <summary>
        /// Looks up one export by name and wraps it as a delegate of type T; a null pointer becomes
        /// a Win32Exception naming the export.
        /// </summary>
        private static T Fonction<T>(IntPtr module, string nom) where T : class
        {
            IntPtr pointeur = GetProcAddress(module, nom);
            if (pointeur == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), nom + " introuvable");
            }
            return Marshal.GetDelegateForFunctionPointer(pointeur, typeof(T)) as T;
        }

        /// <summary>
        /// Any step that throws stops the sequence with carte and routeServeur holding whatever was
        /// set so far; Fermer releases both, since it tests each one for zero on its own.
        /// </summary>
        public void Ouvrir(Reglages r)
        {
            // Le verrou tient toute l'ouverture : Fermer attend qu'elle finisse au lieu de
            // fermer une carte que l'ouverture règle encore.
            lock (verrou)
            {
                // L'adresse du serveur reçoit une route hôte par le chemin actuel :
                // le tunnel ne doit pas l'envoyer dans le tunnel lui-même.
                IPAddress serveur = Dns.GetHostAddresses(r.Hote)
                    .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                    .FirstOrDefault();
                // OrderBy is stable, so the first IPv4 result wins and an IPv6 address is used
                // only when the name resolves to no IPv4 one; an empty result ends here.
                if (serveur == null)
                {
                    throw new InvalidOperationException("serveur introuvable");
                }
                // The host route is placed before the adapter and its routes exist, so Chemin
                // still sees the pre-tunnel best route; the returned row is kept for Fermer to
                // delete.
                routeServeur = RouteVersServeur(serveur);
                Guid numero = NumeroCarte;
                carte = creer("ValnoMex", "Mibetix", ref numero);
                if (carte == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "carte réseau non créée");
                }
                ulong luid;
                // The LUID ties every following address, route and interface row to this adapter.
                luidDe(carte, out luid);

                foreach (KeyValuePair<IPAddress, int> adresse in r.Adresses)
                {
                    AjouterAdresse(luid, adresse.Key, adresse.Value);
                }
                // v6 is true only when some configured address is IPv6; it gates the IPv6 routes
                // below and the IPv6 interface settings.
                bool v6 = r.Adresses.Any(a => a.Key.AddressFamily == AddressFamily.InterNetworkV6);
                // Une route par défaut se pose en deux moitiés d'un bit de moins :
                // elles passent devant la route par défaut d'origine sans la
                // remplacer.
                foreach (KeyValuePair<IPAddress, int> route in r.Routes)
                {
                    bool ip6 = route.Key.AddressFamily == AddressFamily.InterNetworkV6;
                    // Without an IPv6 address on the adapter, IPv6 routes are not posted to the
                    // system.
                    if (ip6 && !v6)
                    {
                        continue;
                    }
                    // The unspecified address of the family serves as the gateway, meaning on-link
                    // through the adapter, and for a zero prefix it is also the destination of the
                    // first half.
                    IPAddress passerelle = ip6 ? IPAddress.IPv6Any : IPAddress.Any;
                    if (route.Value == 0)
                    {
                        AjouterRoute(luid, passerelle, 1, passerelle);
                        AjouterRoute(luid, IPAddress.Parse(ip6 ? "8000::" : "128.0.0.0"), 1, passerelle);
                    }
                    else
                    {
                        // Any other prefix is posted as given, with the route's own address and
                        // length.
                        AjouterRoute(luid, route.Key, route.Value, passerelle);
                    }
                }
                // L'interface du tunnel passe en métrique 0 avec la MTU voulue.
                ReglerInterface(luid, AF_INET, r.Mtu);
                if (v6)
                {
                    ReglerInterface(luid, AF_INET6, r.Mtu);
                }
                ReglerDns(r.Dns);

                // The configuration reaches the engine only after the system-side addresses and
                // routes exist; a refused block throws with the engine's last error.
                byte[] configuration = Configuration(r, serveur);
                if (!regler(carte, configuration, (uint)configuration.Length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "configuration refusée");
                }
                // Passing 1 switches the adapter on; Fermer passes 0 to switch it off.
                if (!etat(carte, 1)) // UP
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "carte non allumée");
                }
            }
        }

        /// <summary>
        /// The adapter is switched off and closed before the server route is removed; the lock
        /// makes this wait for an Ouvrir or Statistiques in progress, and a second call finds both
        /// fields zero and does nothing.
        /// </summary>
        public void Fermer()
        {
            lock (verrou)
            {
                if (carte != IntPtr.Zero)
                {
                    // A failure to switch off is ignored so that the adapter is still closed and
                    // the server route still removed.
                    try { etat(carte, 0); } catch { }
                    fermer(carte);
                    carte = IntPtr.Zero;
                }
                if (routeServeur != IntPtr.Zero)
                {
                    // The same native row that created the route identifies it for deletion, and
                    // only then is its memory freed.
                    DeleteIpForwardEntry2(routeServeur);
                    Marshal.FreeHGlobal(routeServeur);
                    routeServeur = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Relit la dernière poignée de main du serveur et les compteurs
        /// d'octets : [0] l'heure de la poignée en millisecondes (0 si aucune),
        /// [1] et [2] les octets reçus puis envoyés.
        /// </summary>
        public long[] Statistiques()
        {
            // Holding the lock keeps Fermer from closing the adapter while its configuration is
            // being read.
            lock (verrou)
            {
                long[] resultat = new long[3];
                if (carte == IntPtr.Zero)
                {
                    return resultat;
                }
                // taille goes in as the buffer size; if the engine needs more than 4096 bytes,
                // lire returns false and all three values stay zero.
                uint taille = 4096;
                byte[] config = new byte[taille];
                // Offset 72 is the peer count that Configuration writes; with no peer there are no
                // counters to read, so zeros are returned.
                if (!lire(carte, config, ref taille) || BitConverter.ToInt32(config, 72) < 1)
                {
                    return resultat;
                }
                // These offsets fall inside the single peer block that starts at 80, at 104, 112
                // and 120 bytes into it, after the endpoint sockaddr written at 76 bytes in.
                long envoyes = BitConverter.ToInt64(config, 184);
                long recus = BitConverter.ToInt64(config, 192);
                long poignee = BitConverter.ToInt64(config, 200);
                // The handshake value is a tick count from the DateTime base built here; it is
                // rebased onto the Unix epoch and divided by TicksPerMillisecond, so 10,000 ticks
                // past the epoch give 1. Zero or less means no handshake and stays 0.
                resultat[0] = poignee > 0 ? new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    .AddTicks(poignee).Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerMillisecond : 0;
                resultat[1] = recus;
                resultat[2] = envoyes;
                return resultat;
            }
        }

        /// <summary>
        /// The block is 80 bytes of interface header, 136 bytes for the single peer, then 24 bytes
        /// per allowed route, so two routes give 216 + 48 = 264 bytes.
        /// </summary>
        private static byte[] Configuration(Reglages r, IPAddress serveur)
        {
            List<KeyValuePair<IPAddress, byte>> routes = r.Routes
                .Select(x => new KeyValuePair<IPAddress, byte>(x.Key, (byte)x.Value)).ToList();
            byte[] bloc = new byte[216 + 24 * routes.Count];
            // Bloc fixe : Flags = clé privée + remplacement des pairs, plus le
            // port d'écoute s'il y en a un.
            Ecrire32(bloc, 0, 0x0a | (r.PortEcoute > 0 ? 4 : 0));
            // The listening port is stored little-endian here, unlike the sockaddr port, which is
            // big-endian.
            bloc[4] = (byte)(r.PortEcoute & 255);
            bloc[5] = (byte)(r.PortEcoute >> 8);
            // ClePrivee and, below, CleServeur must each hold at least 32 bytes, or Array.Copy
            // throws.
            Array.Copy(r.ClePrivee, 0, bloc, 6, 32);
            // Exactly one peer is described, which is the count Statistiques checks before reading
            // counters.
            Ecrire32(bloc, 72, 1); // un pair

            int pos = 80;
            // Bloc du pair : Flags = clé publique, keepalive, adresse et
            // remplacement des routes, plus la clé partagée s'il y en a une.
            Ecrire32(bloc, pos, 0x2d | (r.ClePartagee != null ? 0x2 : 0));
            Array.Copy(r.CleServeur, 0, bloc, pos + 8, 32);
            if (r.ClePartagee != null)
            {
                Array.Copy(r.ClePartagee, 0, bloc, pos + 40, 32);
            }
            // Keepalive en secondes dans le pair.
            bloc[pos + 72] = (byte)(r.Keepalive & 255);
            bloc[pos + 73] = (byte)(r.Keepalive >> 8);
            // The server endpoint combines the address chosen in Ouvrir with r.Port, in sockaddr
            // layout at 76 bytes into the peer.
            EcrireSockaddr(bloc, pos + 76, serveur, r.Port);
            // The route count sits 128 bytes into the peer, and route records start right after
            // the peer's 136 bytes.
            Ecrire32(bloc, pos + 128, routes.Count);
            int position = pos + 136;
            foreach (KeyValuePair<IPAddress, byte> route in routes)
            {
                byte[] octets = route.Key.GetAddressBytes();
                Array.Copy(octets, 0, bloc, position, octets.Length);
                bool ip6 = route.Key.AddressFamily == AddressFamily.InterNetworkV6;
                // Each 24-byte record holds the address at 0 (4 or 16 bytes), the family at 16 and
                // the prefix length at 18; every other byte stays zero from the new array.
                bloc[position + 16] = (byte)(ip6 ? AF_INET6 : AF_INET);
                bloc[position + 18] = route.Value;
                position += 24;
            }
            return bloc;
        }

        private static void Ecrire32(byte[] b, int position, int valeur)
        {
            // BitConverter follows the machine's byte order, which is what the little-endian
            // fields of these layouts rely on.
            BitConverter.GetBytes(valeur).CopyTo(b, position);
        }

        private static void EcrireSockaddr(byte[] b, int position, IPAddress ip, int port)
        {
            // The layout follows sockaddr_in and sockaddr_in6: family in two bytes, port at 2,
            // then an IPv4 address at 4 or an IPv6 address at 8 with the scope id at 24; 28 bytes
            // hold either.
            bool v6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            BitConverter.GetBytes(v6 ? AF_INET6 : AF_INET).CopyTo(b, position);
            // Example: port 51820, which is 0xCA6C, puts 0xCA at position + 2 and 0x6C at position
            // + 3.
            b[position + 2] = (byte)(port >> 8); // le port se met en ordre des octets du réseau
            b[position + 3] = (byte)(port & 255);
            byte[] octets = ip.GetAddressBytes();
            if (v6)
            {
                Array.Copy(octets, 0, b, position + 8, 16);
                // Bytes 4 to 7 of an IPv6 sockaddr are left as found; in the buffers used here
                // they are zero.
                BitConverter.GetBytes((uint)ip.ScopeId).CopyTo(b, position + 24);
            }
            else
            {
                Array.Copy(octets, 0, b, position + 4, 4);
            }
        }

        /// <summary>
        /// Writes a portless sockaddr into native memory through a 28-byte staging array, so every
        /// destination slot must have 28 bytes available.
        /// </summary>
        private static void EcrireSockaddr(IntPtr p, IPAddress ip)
        {
            byte[] b = new byte[28];
            EcrireSockaddr(b, 0, ip, 0);
            Marshal.Copy(b, 0, p, 28);
        }

        private static void AjouterAdresse(ulong luid, IPAddress ip, int masque)
        {
            const int taille = 80; // dimension de MIB_UNICASTIPADDRESS_ROW
            IntPtr p = Marshal.AllocHGlobal(taille);
            try
            {
                // Initialize fills the row's defaults first; writing the fields below before it
                // would see them reset.
                InitializeUnicastIpAddressEntry(p);
                EcrireSockaddr(p, ip);
                Marshal.WriteInt64(p, 32, (long)luid);   // InterfaceLuid
                Marshal.WriteByte(p, 60, (byte)masque);  // OnLinkPrefixLength
                Marshal.WriteInt32(p, 64, 4);            // DAD désactivé, l'adresse est utile aussitôt
                int retour = CreateUnicastIpAddressEntry(p);
                // Success and 5010 are both accepted, so an address that is already present does
                // not throw; any other code does.
                if (retour != 0 && retour != 5010)
                {
                    throw new Win32Exception(retour, "adresse non ajoutée");
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Prépare une ligne MIB_IPFORWARD_ROW2 : interface, destination,
        /// passerelle et métrique 0. L'appelant la libère.
        /// </summary>
        internal static IntPtr LigneRoute(ulong luid, IPAddress destination, int longueur, IPAddress passerelle)
        {
            // The row is left allocated for the caller: AjouterRoute frees it at once, while
            // RouteVersServeur and Contournement keep it to delete the same route later.
            IntPtr p = Marshal.AllocHGlobal(104); // dimension de MIB_IPFORWARD_ROW2
            InitializeIpForwardEntry(p);
            Marshal.WriteInt64(p, 0, (long)luid);    // InterfaceLuid
            // Destination sockaddr at 12, prefix length at 40 and gateway sockaddr at 44; Chemin
            // reads the gateway from the same offset 44 of the row GetBestRoute2 fills.
            EcrireSockaddr(p + 12, destination);
            Marshal.WriteByte(p, 40, (byte)longueur);
            EcrireSockaddr(p + 44, passerelle);
            Marshal.WriteInt32(p, 84, 0);            // Metric : 0, préférée aux autres
            return p;
        }

        private static void AjouterRoute(ulong luid, IPAddress destination, int longueur, IPAddress passerelle)
        {
            IntPtr p = LigneRoute(luid, destination, longueur, passerelle);
            try
            {
                int retour = CreateIpForwardEntry2(p);
                if (retour != 0 && retour != 5010)
                {
                    throw new Win32Exception(retour, "route non ajoutée");
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>Ajoute la ligne de routage décrite plus haut.</summary>
        internal static int CreerRoute(IntPtr ligne)
        {
            // Returns the raw code instead of throwing; Contournement treats anything non-zero as
            // a refusal and marks the address so it is not retried.
            return CreateIpForwardEntry2(ligne);
        }

        /// <summary>Enlève une ligne de routage ajoutée plus haut.</summary>
        internal static void EnleverRoute(IntPtr ligne)
        {
            DeleteIpForwardEntry2(ligne);
        }

        /// <summary>
        /// L'interface et la passerelle par lesquelles passe le trafic vers
        /// cette adresse, selon GetBestRoute2.
        /// </summary>
        internal static bool Chemin(IPAddress cible, out ulong luid, out IPAddress passerelle, out int erreur)
        {
            // Three native buffers: the destination sockaddr, the best-route row and the chosen
            // source address; the last is filled by the call but never read.
            IntPtr destination = Marshal.AllocHGlobal(28);
            IntPtr meilleure = Marshal.AllocHGlobal(104);
            IntPtr origine = Marshal.AllocHGlobal(28);
            try
            {
                EcrireSockaddr(destination, cible);
                // Zero for the interface LUID and index lets the system pick the interface; the
                // error code is handed back so the caller can put it in its exception.
                erreur = GetBestRoute2(IntPtr.Zero, 0, IntPtr.Zero, destination, 0, meilleure, origine);
                if (erreur != 0)
                {
                    luid = 0;
                    passerelle = null;
                    return false;
                }
                luid = (ulong)Marshal.ReadInt64(meilleure, 0);
                byte[] octets = new byte[28];
                Marshal.Copy(meilleure + 44, octets, 0, 28);
                bool v6 = cible.AddressFamily == AddressFamily.InterNetworkV6;
                // The gateway comes from the sockaddr at 44, read by the target's family: bytes 4
                // to 7 for IPv4 or 8 to 23 for IPv6; the scope id is not read.
                passerelle = v6
                    ? new IPAddress(octets.Skip(8).Take(16).ToArray())
                    : new IPAddress(octets.Skip(4).Take(4).ToArray());
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(destination);
                Marshal.FreeHGlobal(meilleure);
                Marshal.FreeHGlobal(origine);
            }
        }

        /// <summary>
        /// Pose une route hôte vers le serveur par le chemin actuel : sans
        /// elle, le trafic chiffré repartirait dans le tunnel lui-même.
        /// </summary>
        private static IntPtr RouteVersServeur(IPAddress serveur)
        {
            ulong luid;
            IPAddress passerelle;
            int erreur;
            // With no route to the server the opening stops here, before the adapter is created.
            if (!Chemin(serveur, out luid, out passerelle, out erreur))
            {
                throw new Win32Exception(erreur, "aucune connexion Internet");
            }
            bool v6 = serveur.AddressFamily == AddressFamily.InterNetworkV6;
            IntPtr ligne = LigneRoute(luid, serveur, v6 ? 128 : 32, passerelle);
            int retour = CreateIpForwardEntry2(ligne);
            // The row is freed only on failure; on success or 5010 it is returned and becomes
            // routeServeur.
            if (retour != 0 && retour != 5010)
            {
                Marshal.FreeHGlobal(ligne);
                throw new Win32Exception(retour, "route vers le serveur non ajoutée");
            }
            return ligne;
        }

        private static void ReglerInterface(ulong luid, ushort famille, int mtu)
        {
            // MIB_IPINTERFACE_ROW, 256 octets mis à zéro.
            uint index;
            // Each early return below leaves the interface unchanged without raising, so Ouvrir
            // carries on.
            if (ConvertInterfaceLuidToIndex(ref luid, out index) != 0)
            {
                return;
            }
            IntPtr p = Marshal.AllocHGlobal(256);
            try
            {
                for (int i = 0; i < 256; i++)
                {
                    Marshal.WriteByte(p, i, 0);
                }
                // After Initialize, the family and LUID are written as the key GetIpInterfaceEntry
                // needs to fill in the rest of the row.
                InitializeIpInterfaceEntry(p);
                Marshal.WriteInt16(p, 0, (short)famille);   // Family
                Marshal.WriteInt64(p, 8, (long)luid);       // InterfaceLuid
                if (GetIpInterfaceEntry(p) != 0)
                {
                    return;
                }
                // The row read back must carry the index converted from the same LUID; otherwise
                // nothing is written.
                if (Marshal.ReadInt32(p, 16) != (int)index) // l'index doit correspondre
                {
                    return;
                }
                Marshal.WriteByte(p, 44, 0);                // use_automatic_metric : non
                Marshal.WriteInt32(p, 148, 0);              // metric : 0
                Marshal.WriteInt32(p, 152, mtu);            // nlmtu
                if (famille == AF_INET)
                {
                    Marshal.WriteInt32(p, 144, 0);          // SitePrefixLength : 0 en IPv4
                }
                SetIpInterfaceEntry(p);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Inscrit les serveurs de noms de chaque famille dans le registre,
        /// sur l'interface du tunnel.
        /// </summary>
        private static void ReglerDns(List<IPAddress> serveurs)
        {
            // A family with no server yields an empty string, which is still written and replaces
            // any earlier NameServer value under that key.
            string v4 = string.Join(",", serveurs.Where(s =>
                s.AddressFamily == AddressFamily.InterNetwork).Select(s => s.ToString()));
            string v6 = string.Join(",", serveurs.Where(s =>
                s.AddressFamily == AddressFamily.InterNetworkV6).Select(s => s.ToString()));
            string cle = NumeroCarte.ToString("B");
            // Both keys sit under HKLM, so writing them needs administrator rights; CreateSubKey
            // opens the key if it exists and creates it otherwise.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + cle))
            {
                if (k != null)
                {
                    k.SetValue("NameServer", v4);
                }
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + cle))
            {
                if (k != null)
                {
                    k.SetValue("NameServer", v6);
                }
            }
        }

        // Les interfaces IP Helper.
        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpForwardEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateIpForwardEntry2(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int DeleteIpForwardEntry2(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeUnicastIpAddressEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateUnicastIpAddressEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpInterfaceEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpInterfaceEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int SetIpInterfaceEntry(IntPtr ligne);

        [DllImport("iphlpapi.dll")]
        private static extern int GetBestRoute2(
            IntPtr luid, uint index, IntPtr source, IntPtr destination, uint options,
            IntPtr meilleure, IntPtr sourceChoisie);

        [DllImport("iphlpapi.dll")]
        private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);
    }
}
