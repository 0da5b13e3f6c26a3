/*
 * Tests Programme.Sites: domains are taken from the start index, and any other argument is refused
 * with its own text in the message.
 */
using Xunit;

namespace ValnoMex.Tests
{
    public class ProgrammeTests
    {
        [Fact]
        public void Sites_a_partir_du_debut_donne()
        {
            Assert.Equal(new[] { "exemple.fr", "sous-domaine.exemple.co.uk" },
                Programme.Sites(new[] { "yannick", "exemple.fr", "sous-domaine.exemple.co.uk" }, 1));
        }

        [Theory]
        [InlineData("localhost")]
        [InlineData("exemple.fr/page")]
        [InlineData("exemple.fr\n")]
        public void Sites_refuse(string site)
        {
            var e = Assert.Throws<FichierRefuse>(() => Programme.Sites(new[] { "openvpn", "exemple.fr", site }, 1));
            Assert.Equal("site " + site, e.Message);
        }
    }
}
