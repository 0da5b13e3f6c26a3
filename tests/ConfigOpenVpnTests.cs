/*
 * Tests ConfigOpenVpn.Nettoyer on OpenVPN client text. One case checks the cleaned output and the
 * auth flag; the others check the exact FichierRefuse message for each refused input.
 */
using Xunit;

namespace ValnoMex.Tests
{
    public class ConfigOpenVpnTests
    {
        [Fact]
        public void Importer_garde_les_reglages_et_remplace_auth_user_pass()
        {
            // The input mixes a byte order mark, # and ; comment lines, a blank line, doubled
            // spaces, a tab, a leading --, comp-lzo and a <CA> block closed by </ca>. The expected
            // output drops the mark, comments, blank line and comp-lzo, collapses whitespace to
            // single spaces and keeps the block unchanged.
            string texte = "\uFEFFclient\r\n# commentaire\r\n; autre\r\n\r\ndev  tun\r\n--remote vpn.exemple.fr\t1194\r\n"
                         + "comp-lzo\r\nauth-user-pass\r\n<CA>\r\nQUJD\r\n</ca>\r\n";
            bool auth;
            string sortie = ConfigOpenVpn.Nettoyer(texte, @"C:\ProgramData\ValnoMex\x.txt", out auth);
            Assert.True(auth);
            Assert.Equal("client\r\ndev tun\r\n--remote vpn.exemple.fr 1194\r\n"
                       + "auth-user-pass \"C:\\\\ProgramData\\\\ValnoMex\\\\x.txt\"\r\n"
                       + "<CA>\r\nQUJD\r\n</ca>\r\n", sortie);
        }

        [Theory]
        [InlineData(" \n", "taille")]
        [InlineData("client\nremote a 1\n<ca>\nQUJD", "bloc ouvert")]
        [InlineData("client\nremote a 1\n<ca>\n<cert>\n</ca>", "bloc")]
        [InlineData("client\nremote a 1\n<connection>\n</connection>", "bloc connection")]
        [InlineData("client\nremote a 1\nscript-security 2", "réglage script-security")]
        [InlineData("client\nremote \"a\" 1", "caractère")]
        [InlineData("client\nremote a 1\ndev tap", "dev")]
        [InlineData("client\nremote a 1\ndev-type tap", "dev-type")]
        [InlineData("client\nremote a 1\nauth-retry interact", "auth-retry")]
        [InlineData("client\nremote a 1\nsetenv PATH x", "setenv")]
        [InlineData("client\nremote a 1\nauth-user-pass ailleurs.txt", "auth-user-pass")]
        [InlineData("remote a 1", "pas un client OpenVPN")]
        public void Nettoyer_refuse(string texte, string raison)
        {
            bool auth;
            var e = Assert.Throws<FichierRefuse>(() => ConfigOpenVpn.Nettoyer(texte, "x.txt", out auth));
            Assert.Equal(raison, e.Message);
        }
    }
}
