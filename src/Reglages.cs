/*
 * Parses WireGuard-style configuration text into a Reglages object for one tunnel. Lire reads the
 * text line by line and remembers the current section. Each key goes through a section/key switch
 * to a small helper (Cle, Nombre, Adresse or Reseaux). Each helper checks one value and throws
 * FichierRefuse named after the key. After the loop, Lire checks that the four values the tunnel
 * cannot do without are present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ValnoMex
{
    /// <summary>
    /// Les réglages d'une connexion yannick, lus dans un fichier de configuration WireGuard :
    /// sections [Interface] et [Peer], lignes « Clé = Valeur », commentaires après #.
    /// </summary>
    internal sealed class Reglages
    {
        public byte[] ClePrivee;
        /// <summary>
        /// Each entry pairs an address with its prefix length; Reseaux fills it and may add several
        /// entries per line.
        /// </summary>
        public List<KeyValuePair<IPAddress, int>> Adresses = new List<KeyValuePair<IPAddress, int>>();
        public List<IPAddress> Dns = new List<IPAddress>();
        /// <summary>
        /// Kept at 1420 when the file has no MTU line.
        /// </summary>
        public int Mtu = 1420;
        /// <summary>
        /// Stays 0 when ListenPort is absent.
        /// </summary>
        public int PortEcoute;
        public byte[] CleServeur;
        /// <summary>
        /// Stays null without a PresharedKey line.
        /// </summary>
        public byte[] ClePartagee;
        public string Hote;
        public int Port;
        /// <summary>
        /// Stays empty when the file has no AllowedIPs line.
        /// </summary>
        public List<KeyValuePair<IPAddress, int>> Routes = new List<KeyValuePair<IPAddress, int>>();
        public int Keepalive;

        /* Lève FichierRefuse, avec le nom de la clé ou de la section, sur tout ce qui n'est pas
         * connu ou ne se lit pas, et quand manque une valeur sans laquelle le tunnel ne se monte pas. */
        public static Reglages Lire(string texte)
        {
            var r = new Reglages();
            // Null until the first header. A key read before any header forms "/key", which
            // matches no case and is refused.
            string section = null;
            // Counts [Peer] headers, so a second one is refused.
            int pairs = 0;
            // Splitting on '\n' leaves the '\r' of CRLF lines in place; the Trim below removes it.
            foreach (string brut in texte.Split('\n'))
            {
                int diese = brut.IndexOf('#');
                // Text after # is dropped before trimming. The byte order mark is stripped after
                // trimming, so a header on the first line of a file that starts with one is still
                // recognised.
                string ligne = (diese >= 0 ? brut.Substring(0, diese) : brut).Trim().TrimStart('\uFEFF');
                if (ligne.Length == 0) continue;
                if (ligne.StartsWith("[") && ligne.EndsWith("]"))
                {
                    // Lower-cased so that [interface] and [Interface] both match. The exception
                    // message is the original line, e.g. "[Relay]".
                    section = ligne.Substring(1, ligne.Length - 2).Trim().ToLowerInvariant();
                    // Le tunnel ne prend qu'un pair.
                    if ((section != "interface" && section != "peer") || (section == "peer" && ++pairs > 1))
                        throw new FichierRefuse(ligne);
                    continue;
                }
                // A line with no '=' uses the whole line as key and an empty value. That is
                // refused either as an unknown key or by the helper for a known one.
                int egal = ligne.IndexOf('=');
                string cle = (egal < 0 ? ligne : ligne.Substring(0, egal)).Trim();
                string valeur = egal < 0 ? "" : ligne.Substring(egal + 1).Trim();
                // Keys are compared case-insensitively. For example, "privatekey" under
                // "[interface]" gives "interface/privatekey". A repeated single-value key
                // overwrites the earlier one, while Address, DNS and AllowedIPs lines add up.
                switch (section + "/" + cle.ToLowerInvariant())
                {
                    case "interface/privatekey": r.ClePrivee = Cle(cle, valeur); break;
                    case "interface/address": r.Adresses.AddRange(Reseaux(cle, valeur)); break;
                    case "interface/dns":
                        // Each comma-separated entry is trimmed and must be an IP literal; an
                        // empty entry from a trailing comma is refused.
                        foreach (string dns in valeur.Split(','))
                            r.Dns.Add(Adresse(cle, dns.Trim()));
                        break;
                    // MTU accepts 0 to 65535, while ListenPort and the Endpoint port start at 1.
                    case "interface/mtu": r.Mtu = Nombre(cle, valeur, 0); break;
                    case "interface/listenport": r.PortEcoute = Nombre(cle, valeur, 1); break;
                    case "peer/publickey": r.CleServeur = Cle(cle, valeur); break;
                    case "peer/presharedkey": r.ClePartagee = Cle(cle, valeur); break;
                    case "peer/endpoint":
                        // hote:port, ou [adresse IPv6]:port.
                        int deuxPoints = valeur.LastIndexOf(':');
                        // The last colon is used so "[2001:db8::1]:51820" splits into host
                        // "2001:db8::1", once the brackets are removed, and port 51820. No colon,
                        // or a colon in first position, is refused.
                        if (deuxPoints <= 0) throw new FichierRefuse(cle);
                        r.Hote = valeur.Substring(0, deuxPoints).TrimStart('[').TrimEnd(']');
                        r.Port = Nombre(cle, valeur.Substring(deuxPoints + 1), 1);
                        break;
                    case "peer/allowedips": r.Routes.AddRange(Reseaux(cle, valeur)); break;
                    case "peer/persistentkeepalive": r.Keepalive = Nombre(cle, valeur, 0); break;
                    default: throw new FichierRefuse(cle);
                }
            }
            // Checked in this order, so when several are missing the first of these four is named.
            if (r.ClePrivee == null) throw new FichierRefuse("PrivateKey");
            if (r.Adresses.Count == 0) throw new FichierRefuse("Address");
            if (r.CleServeur == null) throw new FichierRefuse("PublicKey");
            if (r.Hote == null) throw new FichierRefuse("Endpoint");
            return r;
        }

        // Une clé : 32 octets en base64.
        private static byte[] Cle(string cle, string valeur)
        {
            byte[] octets;
            try { octets = Convert.FromBase64String(valeur); }
            catch (FormatException) { throw new FichierRefuse(cle); }
            // Base64 that decodes to any other length is refused, e.g. "AQID", which gives 3
            // bytes.
            if (octets.Length != 32) throw new FichierRefuse(cle);
            return octets;
        }

        // Un nombre sur 16 bits, au moins minimum.
        private static int Nombre(string cle, string valeur, int minimum)
        {
            int nombre;
            // NumberStyles.None rejects signs, spaces and separators, so "-1" fails at parsing. A
            // value such as 65536 parses but fails the range check.
            if (!int.TryParse(valeur, NumberStyles.None, CultureInfo.InvariantCulture, out nombre)
                || nombre < minimum || nombre > 65535)
                throw new FichierRefuse(cle);
            return nombre;
        }

        private static IPAddress Adresse(string cle, string valeur)
        {
            IPAddress ip;
            // The message is the key name, not the bad value.
            if (!IPAddress.TryParse(valeur, out ip)) throw new FichierRefuse(cle);
            return ip;
        }

        // Une liste d'adresses ip[/préfixe] ; sans préfixe, l'adresse seule (32 ou 128).
        private static List<KeyValuePair<IPAddress, int>> Reseaux(string cle, string valeur)
        {
            var reseaux = new List<KeyValuePair<IPAddress, int>>();
            foreach (string element in valeur.Split(','))
            {
                // More than one '/' in an element is refused below.
                string[] parties = element.Trim().Split('/');
                IPAddress ip = Adresse(cle, parties[0]);
                int maximum = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
                int prefixe = maximum;
                if (parties.Length > 2 || (parties.Length == 2 && (!int.TryParse(parties[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out prefixe) || prefixe > maximum)))
                    throw new FichierRefuse(cle);
                reseaux.Add(new KeyValuePair<IPAddress, int>(ip, prefixe));
            }
            return reseaux;
        }
    }
}
