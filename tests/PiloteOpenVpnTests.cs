/*
 * Tests PiloteOpenVpn.Installer and Retirer. Each test gets a fresh temporary folder holding a
 * tapctl.exe copied from the stubs folder, and pnputil.exe is found through PATH. The tests read
 * cartes.txt, which tapctl.exe keeps in its own folder, to count adapters.
 */
using System;
using System.IO;
using Xunit;

namespace ValnoMex.Tests
{
    public class PiloteOpenVpnTests
    {
        /// <summary>
        /// xUnit builds an instance per test, so the StartsWith check prepends the stubs folder to
        /// PATH only once.
        /// </summary>
        public PiloteOpenVpnTests()
        {
            // pnputil.exe se cherche dans PATH.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Dossiers.Stubs))
                Environment.SetEnvironmentVariable("PATH", Dossiers.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        // Un dossier openvpn à soi : tapctl.exe y garde ses cartes.
        static string DossierOpenVpn(bool avecPilote)
        {
            string dossier = Dossiers.Temporaire();
            File.Copy(Path.Combine(Dossiers.Stubs, "openvpn", "tapctl.exe"), Path.Combine(dossier, "tapctl.exe"));
            // Only with avecPilote does an empty ovpn-dco.inf exist under pilote\win10; without it
            // Installer is expected to fail.
            if (avecPilote)
            {
                Directory.CreateDirectory(Path.Combine(dossier, "pilote", "win10"));
                File.WriteAllText(Path.Combine(dossier, "pilote", "win10", "ovpn-dco.inf"), "");
            }
            return dossier;
        }

        [Fact]
        public void Installer_deux_fois_donne_une_carte_que_Retirer_enleve()
        {
            string dossier = DossierOpenVpn(true);
            PiloteOpenVpn.Installer(dossier);
            // A second Installer must still leave exactly one line in cartes.txt.
            PiloteOpenVpn.Installer(dossier);
            string[] cartes = File.ReadAllLines(Path.Combine(dossier, "cartes.txt"));
            Assert.Single(cartes);
            Assert.Matches(@"^\{[0-9A-F-]+\}\tMibetix OpenVPN$", cartes[0]);
            PiloteOpenVpn.Retirer(dossier);
            Assert.Empty(File.ReadAllLines(Path.Combine(dossier, "cartes.txt")));
        }

        [Fact]
        public void Installer_sans_pilote_echoue()
        {
            var e = Assert.Throws<InvalidOperationException>(() => PiloteOpenVpn.Installer(DossierOpenVpn(false)));
            // The expected message carries the code in parentheses exactly as shown.
            Assert.Equal("pilote OpenVPN non installé (2)", e.Message);
        }
    }
}
