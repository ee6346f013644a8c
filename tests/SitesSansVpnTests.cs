/*
 * Tests the per-site bypass chain. NomDepuisLien turns typed text into a host name, and Resoudre
 * looks each name up with and without www through a resolver passed by the test. Reseau widens
 * each address to a block and drops home and loopback addresses. Soustraire removes blocks from a
 * route so the remaining routes still cover everything else. The Adresses helper sums block sizes,
 * so coverage is checked by counting addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VPNFacile.Tests
{
    public class SitesSansVpnTests
    {
        /// <summary>
        /// Hosts are trimmed and lowercased, and scheme, path, query, port, fragment and a leading
        /// www are dropped; an accented name becomes punycode. Single labels, localhost, IP
        /// literals, non-web schemes, spaces and underscores give null.
        /// </summary>
        [Theory]
        [InlineData("https://www.reddit.com/r/quebec?x=1", "reddit.com")]
        [InlineData("  eBay.ca  ", "ebay.ca")]
        [InlineData("ici.radio-canada.ca/info", "ici.radio-canada.ca")]
        [InlineData("http://canada.ca:8080#haut", "canada.ca")]
        [InlineData("https://météo.ca", "xn--mto-bmab.ca")]
        [InlineData("", null)]
        [InlineData("   ", null)]
        [InlineData("bonjour", null)]
        [InlineData("localhost", null)]
        [InlineData("http://192.168.0.1", null)]
        [InlineData("ftp://site.ca", null)]
        [InlineData("file://c:/x", null)]
        [InlineData("javascript:alert(1)", null)]
        [InlineData("http://a b.ca", null)]
        [InlineData("site_2.ca", null)]
        public void LeNomDuSiteVientDuLien(string texte, string nom)
        {
            Assert.Equal(nom, SitesSansVpn.NomDepuisLien(texte));
        }

        [Fact]
        public void ReseauDonneLeBlocDuSiteSaufPourLaMaison()
        {
            // IPv4 addresses widen to /24 and IPv6 addresses to /48; private and loopback
            // addresses give null.
            Assert.Equal("151.101.1.0/24", SitesSansVpn.Reseau(IPAddress.Parse("151.101.1.140")));
            Assert.Equal("2600:1407:7400::/48", SitesSansVpn.Reseau(IPAddress.Parse("2600:1407:7400:c91::fe9")));
            Assert.Null(SitesSansVpn.Reseau(IPAddress.Parse("192.168.0.5")));
            Assert.Null(SitesSansVpn.Reseau(IPAddress.Loopback));
            Assert.Null(SitesSansVpn.Reseau(IPAddress.IPv6Loopback));
        }

        /// <summary>
        /// Each "a/p" block holds 2^(bits-p) addresses, and double is used because 2^128 overflows
        /// integer types.
        /// </summary>
        static double Adresses(IEnumerable<string> blocs, int bits)
        {
            return blocs.Sum(b => Math.Pow(2, bits - int.Parse(b.Split('/')[1])));
        }

        [Fact]
        public void SoustraireLaisseLeMoinsDeBlocsPossible()
        {
            // The duplicate /24 counts once, so 512 addresses are missing, and the IPv6 block is
            // ignored for an IPv4 route.
            List<string> v4 = SitesSansVpn.Soustraire("0.0.0.0/0", new[] { "151.101.1.0/24", "23.43.204.0/24", "151.101.1.0/24", "2600:1407:7400::/48" });
            Assert.Equal(Math.Pow(2, 32) - 512, Adresses(v4, 32));
            Assert.DoesNotContain(v4, b => b.StartsWith("151.101.1.") || b.StartsWith("23.43.204."));
            Assert.Contains("151.101.0.0/24", v4);

            // Splitting /0 down to one /24 leaves one sibling block per prefix length from 1 to
            // 24, so 24 blocks.
            List<string> un = SitesSansVpn.Soustraire("0.0.0.0/0", new[] { "151.101.1.0/24" });
            Assert.Equal(24, un.Count);
            Assert.Equal(Math.Pow(2, 32) - 256, Adresses(un, 32));

            // Removing a /48 from ::/0 likewise leaves 48 blocks, and 2600:1407:7401::/48 is the
            // sibling of the removed one.
            List<string> v6 = SitesSansVpn.Soustraire("::/0", new[] { "2600:1407:7400::/48", "151.101.1.0/24" });
            Assert.Equal(48, v6.Count);
            Assert.Equal(Math.Pow(2, 128) - Math.Pow(2, 80), Adresses(v6, 128));
            Assert.Contains("2600:1407:7401::/48", v6);

            // A block from the other family leaves the route whole, and a block covering the route
            // removes it entirely.
            Assert.Equal(new[] { "0.0.0.0/0" }, SitesSansVpn.Soustraire("0.0.0.0/0", new[] { "2600:1407:7400::/48" }));
            Assert.Empty(SitesSansVpn.Soustraire("10.0.0.0/8", new[] { "0.0.0.0/0" }));
        }

        [Fact]
        public void ResoudreChercheChaqueSiteAvecEtSansWww()
        {
            Dictionary<string, IPAddress[]> reponses = new Dictionary<string, IPAddress[]>
            {
                { "reddit.com", new[] { IPAddress.Parse("151.101.1.140"), IPAddress.Parse("151.101.65.140") } },
                { "www.reddit.com", new[] { IPAddress.Parse("151.101.1.140"), IPAddress.Parse("10.0.0.1") } },
                { "www.maison.ca", new[] { IPAddress.Parse("192.168.1.2") } }
            };
            List<string> demandes = new List<string>();
            List<string> introuvables;

            // The resolver records each lookup and throws for unknown names.
            List<string> blocs = SitesSansVpn.Resoudre(new[] { "reddit.com", "inconnu.ca", "maison.ca" }, nom =>
            {
                demandes.Add(nom);
                IPAddress[] trouvees;
                if (reponses.TryGetValue(nom, out trouvees)) return trouvees;
                throw new SocketException(11001);
            }, 0, out introuvables);

            Assert.Equal(new[] { "151.101.1.0/24", "151.101.65.0/24" }, blocs);
            Assert.Equal(new[] { "inconnu.ca" }, introuvables);
            Assert.Equal(new[] { "reddit.com", "www.reddit.com", "inconnu.ca", "www.inconnu.ca", "maison.ca", "www.maison.ca" }, demandes);
        }
    }
}
