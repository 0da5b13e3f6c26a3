/*
 * Filters an OpenVPN client configuration line by line before it is saved. Inline certificate and
 * key blocks are copied unchanged, and comments, blank lines and the two compression directives
 * are dropped. Any other directive outside the allowed set makes it throw FichierRefuse, and a few
 * directives get further argument checks. A bare auth-user-pass is rewritten to point at the
 * caller's file and sets the out flag. The result uses CRLF endings and is returned only if the
 * text held both client and remote and left no block open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValnoMex
{
    public static class ConfigOpenVpn
    {
        /// <summary>
        /// Directives copied to the output; the key looked up is the first word with leading dashes
        /// removed, and lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> Permis = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "client", "dev", "dev-type", "proto", "remote", "remote-random",
            "remote-random-hostname", "resolv-retry", "nobind", "persist-key",
            "persist-tun", "persist-remote-ip", "persist-local-ip", "float", "port",
            "rport", "remote-cert-tls", "remote-cert-ku", "remote-cert-eku",
            "verify-x509-name", "ns-cert-type", "cipher", "ncp-ciphers",
            "data-ciphers", "data-ciphers-fallback", "auth", "tls-client",
            "tls-version-min", "tls-version-max", "tls-cipher", "tls-ciphersuites",
            "tls-groups", "key-direction", "reneg-sec", "reneg-bytes", "ping",
            "ping-restart", "ping-timer-rem", "keepalive", "auth-user-pass",
            "auth-nocache", "auth-retry", "redirect-gateway", "route",
            "route-ipv6", "route-metric", "route-delay", "block-outside-dns",
            "block-ipv6", "pull", "pull-filter", "dhcp-option", "dns", "mssfix",
            "tun-mtu", "tun-mtu-extra", "fragment", "sndbuf", "rcvbuf",
            "server-poll-timeout", "connect-retry", "connect-retry-max",
            "connect-timeout", "hand-window", "explicit-exit-notify",
            "mute-replay-warnings", "mute", "verb", "fast-io", "push-peer-info",
            "allow-compression", "setenv", "tun-ipv6", "allow-pull-fqdn",
            "replay-window", "tran-window", "inactive"
        };
        /// <summary>
        /// Dropped silently instead of rejected, so a file that uses them still passes.
        /// </summary>
        private static readonly HashSet<string> Retires = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "comp-lzo", "compress"
        };
        /// <summary>
        /// Only these names may open an inline block such as &lt;ca&gt; ... &lt;/ca&gt;; any other
        /// tag line throws.
        /// </summary>
        private static readonly HashSet<string> Blocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "ca", "cert", "key", "tls-auth", "tls-crypt", "tls-crypt-v2",
            "extra-certs", "pkcs12"
        };

        /* Retourne la configuration à enregistrer : hors blocs embarqués, seulement ce
         * qui est connu et sans interpolation, $include ni chemin local. */
        public static string Nettoyer(string texte, string fichierAuth, out bool auth)
        {
            auth = false;
            if (string.IsNullOrWhiteSpace(texte) || texte.Length > 200000)
                throw new FichierRefuse("taille");
            var sortie = new StringBuilder();
            // Lowercased name of the open block, or null; while set, lines skip every directive
            // check below.
            string blocCourant = null;
            bool client = false, adresse = false;
            foreach (string brut in texte.Replace("\r", "").Split('\n'))
            {
                // The byte order mark that can start the first line is stripped explicitly after
                // trimming.
                string ligne = brut.Trim().TrimStart('\uFEFF');
                if (blocCourant != null)
                {
                    // The stored name is lowercase but the comparison ignores case, so </CA>
                    // closes <ca>.
                    if (ligne.Equals("</" + blocCourant + ">", StringComparison.OrdinalIgnoreCase)) {
                        sortie.Append(ligne).Append("\r\n");
                        blocCourant = null;
                    } else {
                        /* Une balise glissée dans la donnée d’un bloc ne passe
                         * pas : une vraie donnée en base64 n’a pas ces chevrons. */
                        if (ligne.Contains("<") || ligne.Contains(">"))
                            throw new FichierRefuse("bloc");
                        sortie.Append(ligne).Append("\r\n");
                    }
                    continue;
                }
                // Comments and blank lines are dropped only outside blocks, because block lines
                // were handled above.
                if (ligne.Length == 0 || ligne[0] == '#' || ligne[0] == ';')
                    continue;
                // A closing tag seen here fails this pattern, then fails the directive lookup and
                // throws.
                Match bloc = Regex.Match(ligne, @"^<([a-z0-9-]+)>$",
                    RegexOptions.IgnoreCase);
                if (bloc.Success)
                {
                    if (!Blocs.Contains(bloc.Groups[1].Value))
                        throw new FichierRefuse("bloc " + bloc.Groups[1].Value);
                    blocCourant = bloc.Groups[1].Value.ToLowerInvariant();
                    sortie.Append(ligne).Append("\r\n");
                    continue;
                }
                // The line is already trimmed, so mots[0] is the directive; "remote host 1194 udp"
                // gives four words.
                string[] mots = Regex.Split(ligne, @"\s+");
                string reglage = mots[0].TrimStart('-').ToLowerInvariant();
                if (Retires.Contains(reglage)) continue;
                if (!Permis.Contains(reglage))
                    throw new FichierRefuse("réglage " + reglage);
                // Escapes and quotes are refused, and the kept line is rebuilt with single spaces
                // between words.
                if (ligne.IndexOfAny(new[] { '\\', '"', '\'' }) >= 0)
                    throw new FichierRefuse("caractère");
                if (reglage == "dev") {
                    // Exactly one argument starting with tun: "dev tun0" passes, "dev tap" and
                    // "dev tun extra" throw.
                    if (mots.Length != 2 || !mots[1].StartsWith("tun", StringComparison.OrdinalIgnoreCase))
                        throw new FichierRefuse("dev");
                }
                if (reglage == "dev-type") {
                    if (mots.Length != 2 || !mots[1].Equals("tun", StringComparison.OrdinalIgnoreCase))
                        throw new FichierRefuse("dev-type");
                }
                if (reglage == "auth-retry") {
                    if (mots.Length != 2 || !mots[1].Equals("nointeract", StringComparison.OrdinalIgnoreCase))
                        throw new FichierRefuse("auth-retry");
                }
                if (reglage == "setenv") {
                    /* Seules ces variables sont admises. */
                    if (mots.Length != 3 || !new[] { "CLIENT_CERT", "UV_ID", "UV_PLAT" }
                            .Contains(mots[1], StringComparer.OrdinalIgnoreCase))
                        throw new FichierRefuse("setenv");
                }
                // These two flags are only checked after the last line.
                if (reglage == "client") client = true;
                if (reglage == "remote") adresse = true;
                if (reglage == "auth-user-pass")
                {
                    /* Seule la forme nue est acceptée ; elle est remplacée par
                     * notre propre fichier. */
                    if (mots.Length != 1) throw new FichierRefuse("auth-user-pass");
                    auth = true;
                    // This is the only place quotes reach the output. openvpn reads a backslash
                    // between them as an escape, so each one in fichierAuth is written as two.
                    sortie.Append("auth-user-pass \"").Append(fichierAuth.Replace("\\", "\\\\")).Append("\"\r\n");
                }
                else sortie.Append(string.Join(" ", mots)).Append("\r\n");
            }
            if (blocCourant != null)
                throw new FichierRefuse("bloc ouvert");
            if (!client || !adresse)
                throw new FichierRefuse("pas un client OpenVPN");
            return sortie.ToString();
        }
    }
}
