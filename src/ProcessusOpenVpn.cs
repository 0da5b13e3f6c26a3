using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValnoMex
{
    /// <summary>
    /// Runs openvpn.exe for one connection and reads its log and status files to report the tunnel
    /// state.
    /// </summary>
    public sealed class ProcessusOpenVpn
    {
        private readonly string journal;
        private readonly string statut;
        private Process processus;
        private EventWaitHandle arret;
        public event Action Fini;

        public ProcessusOpenVpn(string dossierDonnees)
        {
            journal = Path.Combine(dossierDonnees, "openvpn.log");
            statut = Path.Combine(dossierDonnees, "openvpn-statut.txt");
        }

        public void Demarrer(string dossierOpenvpn, string fichierConfig)
        {
            // Each start gets a fresh named event, passed to --service, so that Arreter can ask
            // this process to exit.
            string nomArret = "ValnoMex-arret-" + Guid.NewGuid().ToString("N");
            arret = new EventWaitHandle(false, EventResetMode.ManualReset, nomArret);
            // Deleting the previous log keeps an old AUTH_FAILED or success line from being read
            // for this run.
            File.Delete(journal);
            string[] args = {
                "--config", "\"" + fichierConfig + "\"",
                "--dev-node", "\"" + PiloteOpenVpn.NomCarte + "\"",
                "--script-security", "1",
                "--log", "\"" + journal + "\"",
                "--status", "\"" + statut + "\"", "3",
                "--service", nomArret, "0",
                "--auth-retry", "nointeract"
            };
            var info = new ProcessStartInfo(Path.Combine(dossierOpenvpn, "openvpn.exe"),
                                             string.Join(" ", args)) {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = dossierOpenvpn
            };
            // If openvpn.exe cannot be started, the event is released here, as no Arreter follows.
            try { processus = Process.Start(info); }
            catch (Exception) { arret.Dispose(); arret = null; throw; }
            // Fini is raised from the Exited event, which runs on a thread other than the
            // caller's. The handler is attached before events are turned on, so an openvpn that
            // exits at once still raises it.
            processus.Exited += (s, e) => { if (Fini != null) Fini(); };
            processus.EnableRaisingEvents = true;
        }

        public void Arreter()
        {
            // The field is cleared first, so EnMarche turns false at once and a second call
            // returns without acting.
            Process p = processus;
            processus = null;
            if (p == null) return;
            try
            {
                if (arret != null) arret.Set();
                // openvpn gets 15 seconds to exit after the signal before it is killed. An
                // already-exited process makes Kill throw InvalidOperationException, which is
                // ignored.
                if (!p.WaitForExit(15000)) p.Kill();
            }
            catch (InvalidOperationException) { }
            finally
            {
                p.Dispose();
                if (arret != null) arret.Dispose();
                arret = null;
            }
        }

        public bool EnMarche { get { Process p = processus; return p != null && !p.HasExited; } }

        public bool IdentifiantsRefuses
        {
            get
            {
                try
                {
                    // The sharing flags let the log be read while openvpn still holds it open for
                    // writing.
                    using (var fichier = new FileStream(journal, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite | FileShare.Delete))
                    using (var lecture = new StreamReader(fichier))
                        return lecture.ReadToEnd().Contains("AUTH_FAILED");
                }
                catch (IOException) { return false; }
            }
        }

        /* Un redémarrage ou une coupure noté après le dernier succès l’annule ; ainsi
         * une ligne « Initialization Sequence Completed » appartenant à un démarrage
         * antérieur ne suffit plus à faire croire qu’un nouveau démarrage a réussi. */
        /* [0] = instant présent si la connexion est établie, sinon 0,
         * [1] = octets reçus, [2] = octets envoyés relevés dans cette connexion. */
        public long[] Statistiques()
        {
            // All three values stay 0 when the process is not running or the files cannot be read.
            var resultat = new long[3];
            if (!EnMarche) return resultat;
            try
            {
                string texte;
                using (var fichier = new FileStream(journal, FileMode.Open, FileAccess.Read,
                         FileShare.ReadWrite | FileShare.Delete))
                using (var lecture = new StreamReader(fichier))
                    texte = lecture.ReadToEnd();
                int succes = texte.LastIndexOf("Initialization Sequence Completed", StringComparison.Ordinal);
                int ecart = new[] { "Restart pause", "SIGUSR1", "Inactivity timeout", "AUTH_FAILED" }
                    .Max(m => texte.LastIndexOf(m, StringComparison.Ordinal));
                // For example, success at offset 500 and SIGUSR1 at 800 gives 0; success at 900
                // gives the current time.
                if (succes >= 0 && succes > ecart)
                    resultat[0] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            catch (IOException) { }
            try
            {
                string texte;
                using (var fichier = new FileStream(statut, FileMode.Open, FileAccess.Read,
                         FileShare.ReadWrite | FileShare.Delete))
                using (var lecture = new StreamReader(fichier))
                    texte = lecture.ReadToEnd();
                /* Au format texte d’OpenVPN, « TCP/UDP read bytes,<n> » compte ce qui
                 * a été reçu puis « TCP/UDP write bytes,<n> » ce qui a été envoyé. */
                resultat[1] = Nombre(texte, "TCP/UDP read bytes");
                resultat[2] = Nombre(texte, "TCP/UDP write bytes");
            }
            catch (IOException) { }
            return resultat;
        }

        private static long Nombre(string texte, string nom)
        {
            Match m = Regex.Match(texte, Regex.Escape(nom) + @",(\d+)");
            long valeur;
            // A missing field, or a number too large for a long, yields 0.
            return m.Success && long.TryParse(m.Groups[1].Value, out valeur) ? valeur : 0;
        }
    }
}
