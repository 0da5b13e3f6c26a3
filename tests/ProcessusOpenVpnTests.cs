/*
 * Tests ProcessusOpenVpn by running the openvpn from the stubs folder on a configuration produced
 * by ConfigOpenVpn.Nettoyer. Each configuration has its credentials file written beside it. One
 * test polls the statistics until they move and then stops the process. The other gives empty
 * credentials and waits for the Fini event.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace ValnoMex.Tests
{
    public class ProcessusOpenVpnTests
    {
        // Le fichier client tel que l'importe le programme, avec ses identifiants.
        static string Config(string dossier, string identifiants)
        {
            // The credentials file is written first, and the cleaned configuration names it
            // through auth-user-pass; the auth flag is not used.
            string fichierAuth = Path.Combine(dossier, "identifiants.txt");
            File.WriteAllText(fichierAuth, identifiants);
            bool auth;
            string config = Path.Combine(dossier, "openvpn.ovpn");
            File.WriteAllText(config, ConfigOpenVpn.Nettoyer("client\nremote vpn.exemple.fr 1194\nauth-user-pass\n",
                fichierAuth, out auth));
            return config;
        }

        [Fact]
        public void Connexion_rapporte_ses_statistiques_puis_s_arrete()
        {
            string dossier = Dossiers.Temporaire();
            var openvpn = new ProcessusOpenVpn(dossier);
            openvpn.Demarrer(Path.Combine(Dossiers.Stubs, "openvpn"), Config(dossier, "alice\r\nsecret\r\n"));
            long[] statistiques = openvpn.Statistiques();
            // Polls up to 100 times at 100 ms, about 10 seconds, until the third counter moves; if
            // it never does, the asserts below fail.
            for (int i = 0; i < 100 && statistiques[2] == 0; i++)
            {
                Thread.Sleep(100);
                statistiques = openvpn.Statistiques();
            }
            Assert.True(openvpn.EnMarche);
            Assert.True(statistiques[0] > 0);
            Assert.True(statistiques[1] > 0);
            Assert.True(statistiques[2] > 0);
            Assert.False(openvpn.IdentifiantsRefuses);
            openvpn.Arreter();
            Assert.False(openvpn.EnMarche);
            // After Arreter, Statistiques returns three zeros.
            Assert.Equal(new long[3], openvpn.Statistiques());
        }

        [Fact]
        public void Identifiants_refuses_finissent_le_processus()
        {
            string dossier = Dossiers.Temporaire();
            var openvpn = new ProcessusOpenVpn(dossier);
            // The handler is attached before Demarrer so an early exit still sets the event;
            // WaitOne gives up after 10000 ms.
            var fini = new ManualResetEvent(false);
            openvpn.Fini += () => fini.Set();
            // An empty credentials file is what makes the process end on its own.
            openvpn.Demarrer(Path.Combine(Dossiers.Stubs, "openvpn"), Config(dossier, ""));
            Assert.True(fini.WaitOne(10000));
            Assert.True(openvpn.IdentifiantsRefuses);
            Assert.False(openvpn.EnMarche);
        }
    }
}
