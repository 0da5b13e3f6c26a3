/*
 * Tests that Services.Inscrire can register the same service twice, keeping the later path, and
 * that Desinscrire removes it and can be called again once it is gone.
 */
using System;
using System.IO;
using Xunit;

namespace ValnoMex.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void Inscrire_puis_Desinscrire_deux_fois()
        {
            // Le remplaçant du gestionnaire de services tient un fichier par service dans ce dossier.
            string dossier = Dossiers.Temporaire();
            // The test reads the file named after the service in this folder.
            Environment.SetEnvironmentVariable("VALNOMEX_SERVICES", dossier);
            string fiche = Path.Combine(dossier, "ValnoMex");
            Services.Inscrire("ValnoMex", "ValnoMex", "\"/a/ValnoMex.exe\"");
            Services.Inscrire("ValnoMex", "ValnoMex", "\"/b/ValnoMex.exe\"");
            string texte = File.ReadAllText(fiche);
            Assert.Contains("chemin=\"/b/ValnoMex.exe\"\n", texte);
            Assert.Contains("dependances=Nsi,TcpIp\n", texte);
            // The descriptor is checked only as 224 lowercase hex characters.
            Assert.Matches("descripteur=[0-9a-f]{224}\n", texte);
            Services.Desinscrire("ValnoMex");
            Assert.False(File.Exists(fiche));
            // A second Desinscrire must not throw.
            Services.Desinscrire("ValnoMex");
        }
    }
}
