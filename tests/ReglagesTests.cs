/*
 * Tests Reglages.Lire on WireGuard text. It uses a full file with every supported key, and the
 * minimal file to check defaults. The refused cases are variants built by editing Minimal, and
 * each checks that the FichierRefuse message is the key or header line concerned.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace ValnoMex.Tests
{
    public class ReglagesTests
    {
        const string Cle1 = "AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=";
        const string Cle2 = "AgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgI=";
        const string Cle3 = "AwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwM=";
        /// <summary>
        /// Minimal holds only the four values Lire requires.
        /// </summary>
        const string Minimal = "[Interface]\nPrivateKey = " + Cle1 + "\nAddress = 10.0.0.2\n"
                             + "[Peer]\nPublicKey = " + Cle2 + "\nEndpoint = vpn.exemple.fr:51820\n";

        [Fact]
        public void Lire_un_fichier_WireGuard()
        {
            // Uses a lower-case header and key, CRLF endings, a # comment after a value and a
            // bracketed IPv6 endpoint.
            var r = Reglages.Lire("# yannick\r\n[interface]\r\nprivatekey = " + Cle1 + " # la nôtre\r\n"
                + "Address = 10.0.0.2/24, fd00::2\r\nDNS = 1.1.1.1, 2606:4700:4700::1111\r\nMTU = 1380\r\n"
                + "ListenPort = 51000\r\n\r\n[Peer]\r\nPublicKey = " + Cle2 + "\r\nPresharedKey = " + Cle3 + "\r\n"
                + "Endpoint = [2001:db8::1]:51820\r\nAllowedIPs = 0.0.0.0/0, ::/0\r\nPersistentKeepalive = 25\r\n");
            Assert.Equal(1, r.ClePrivee[0]);
            // An IPv6 address without a prefix gets 128.
            Assert.Equal(new[] { "10.0.0.2/24", "fd00::2/128" }, r.Adresses.Select(a => a.Key + "/" + a.Value));
            Assert.Equal(new[] { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("2606:4700:4700::1111") }, r.Dns);
            Assert.Equal(1380, r.Mtu);
            Assert.Equal(51000, r.PortEcoute);
            Assert.Equal(2, r.CleServeur[31]);
            Assert.Equal(3, r.ClePartagee[0]);
            Assert.Equal("2001:db8::1", r.Hote);
            Assert.Equal(51820, r.Port);
            Assert.Equal(new[] { "0.0.0.0/0", "::/0" }, r.Routes.Select(a => a.Key + "/" + a.Value));
            Assert.Equal(25, r.Keepalive);
        }

        [Fact]
        public void Lire_donne_les_valeurs_par_defaut()
        {
            var r = Reglages.Lire(Minimal);
            Assert.Equal(1420, r.Mtu);
            Assert.Equal(0, r.PortEcoute);
            Assert.Null(r.ClePartagee);
            Assert.Equal(0, r.Keepalive);
            Assert.Equal("vpn.exemple.fr", r.Hote);
            // An IPv4 address without a prefix gets 32.
            Assert.Equal(32, r.Adresses.Single().Value);
            Assert.Empty(r.Routes);
        }

        [Theory]
        [InlineData("Interface", "Table = off", "Table")]
        [InlineData("Interface", "[Relay]", "[Relay]")]
        [InlineData("Peer", "[Peer]", "[Peer]")]
        [InlineData("", "PrivateKey = " + Cle1, "PrivateKey")]
        [InlineData("", "Address = 10.0.0.2", "Address")]
        [InlineData("", "PublicKey = " + Cle2, "PublicKey")]
        [InlineData("", "Endpoint = vpn.exemple.fr:51820", "Endpoint")]
        [InlineData("Peer", "PresharedKey = AQID", "PresharedKey")]
        [InlineData("Peer", "PresharedKey = pas du base64", "PresharedKey")]
        [InlineData("Interface", "DNS = 1.1.1.x", "DNS")]
        [InlineData("Interface", "Address = 10.0.0.2/33", "Address")]
        [InlineData("Peer", "Endpoint = vpn.exemple.fr", "Endpoint")]
        [InlineData("Peer", "Endpoint = vpn.exemple.fr:0", "Endpoint")]
        [InlineData("Interface", "ListenPort = 65536", "ListenPort")]
        [InlineData("Interface", "MTU = -1", "MTU")]
        public void Lire_refuse(string section, string ligne, string raison)
        {
            // Sans section, la ligne est otee du fichier minimal ; sinon elle s'ajoute a la section.
            string texte = section == "" ? Minimal.Replace(ligne + "\n", "")
                : section == "Peer" ? Minimal + ligne + "\n"
                : Minimal.Replace("[Peer]", ligne + "\n[Peer]");
            var e = Assert.Throws<FichierRefuse>(() => Reglages.Lire(texte));
            Assert.Equal(raison, e.Message);
        }
    }
}
