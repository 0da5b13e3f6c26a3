/*
 * Installs and removes the driver and named network adapter for OpenVPN by running pnputil.exe and
 * the bundled tapctl.exe through Lancer. Installer picks the driver package from the Windows build
 * number, adds it, then creates the adapter only if tapctl's list lacks the name. Retirer deletes
 * each listed adapter whose line carries that name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValnoMex
{
    public static class PiloteOpenVpn
    {
        /// <summary>
        /// Searched for in tapctl output, passed to create, and given to openvpn as its device
        /// node.
        /// </summary>
        public const string NomCarte = "Mibetix OpenVPN";

        public static void Installer(string dossierOpenvpn)
        {
            // If the key or value is missing or unparsable, build stays 0 and the win10 package is
            // used; build 22000 and above gets win11.
            int build = 0;
            using (RegistryKey cle = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (cle != null)
                    int.TryParse(cle.GetValue("CurrentBuildNumber") as string, out build);
            string dossier = build >= 22000 ? "win11" : "win10";
            string inf = Path.Combine(dossierOpenvpn, "pilote", dossier, "ovpn-dco.inf");
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string sortie;
            int code = Lancer(Path.Combine(system, "pnputil.exe"),
                               "/add-driver \"" + inf + "\" /install", out sortie);
            /* 259 et 3010 (redémarrage requis) sont aussi acceptés. */
            if (code != 0 && code != 259 && code != 3010)
                throw new InvalidOperationException("pilote OpenVPN non installé (" + code + ")");
            string tapctl = Path.Combine(dossierOpenvpn, "tapctl.exe");
            Lancer(tapctl, "list", out sortie);
            // Create runs only when the name is absent; the test is a case-insensitive substring
            // search of the whole list output.
            if (sortie.IndexOf(NomCarte, StringComparison.OrdinalIgnoreCase) < 0
                && Lancer(tapctl, "create --hwid ovpn-dco --name \"" + NomCarte + "\"", out sortie) != 0)
                throw new InvalidOperationException("carte réseau OpenVPN non créée");
        }

        /* Seule la carte est retirée ; le pilote reste en place. */
        public static void Retirer(string dossierOpenvpn)
        {
            string tapctl = Path.Combine(dossierOpenvpn, "tapctl.exe");
            if (!File.Exists(tapctl)) return;
            string sortie;
            Lancer(tapctl, "list", out sortie);
            foreach (string ligne in sortie.Split('\n'))
            {
                // A braced GUID at line start, then whitespace and the name; that GUID is passed
                // to delete.
                Match m = Regex.Match(ligne, @"^\s*(\{[0-9A-Fa-f-]+\})\s+" + Regex.Escape(NomCarte));
                if (m.Success)
                    Lancer(tapctl, "delete " + m.Groups[1].Value, out sortie);
            }
        }

        private static int Lancer(string exe, string args, out string sortie)
        {
            var info = new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(info))
            {
                // Standard output is read to its end before standard error; the wait is up to 120
                // seconds, and -1 means it was still running.
                sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(120000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }
    }
}
