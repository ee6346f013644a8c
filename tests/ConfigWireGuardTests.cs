/*
 * Checks how `ConfigWireGuard` reads and writes files. It covers a round trip that drops comments,
 * a theory of inputs that must be refused, kill-switch detection and warnings, the shield applied
 * to a copy, and route subtraction by `SansReseaux`. The sample texts come from `Outils.Fichier`
 * and `Outils.Cle`.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VPNFacile.Tests
{
    public class ConfigWireGuardTests
    {
        [Fact]
        public void UnFichierDeFournisseurEstRelluEtReecritSansSesCommentaires()
        {
            // CRLF line endings and comment lines, one of which itself contains '#'.
            ConfigWireGuard c = ConfigWireGuard.Lire("[Interface]\r\n# Key for pc\r\nPrivateKey = " + Outils.Cle + "\r\nAddress = 10.2.0.2\r\nDNS = 10.2.0.1\r\nMTU = 1420\r\n\r\n"
                + "[Peer]\r\n# CH#5\r\nPublicKey = " + Outils.Cle + "\r\nPresharedKey = " + Outils.Cle + "\r\nAllowedIPs = 0.0.0.0/0, ::/0\r\nEndpoint = [2001:db8::1]:51820\r\nPersistentKeepalive = 25\r\n");

            // A bare address is written back with a /32 prefix.
            Assert.Equal("10.2.0.2/32", c.Adresses.Single());
            Assert.Equal("[2001:db8::1]:51820", c.NomServeur);
            // Writing, reading and writing again gives identical text, so the output is stable.
            Assert.Equal(c.Ecrire(), ConfigWireGuard.Lire(c.Ecrire()).Ecrire());
            Assert.DoesNotContain("#", c.Ecrire());
        }

        /// <summary>
        /// The cases, in order, are:
        /// </summary>
        public static IEnumerable<object[]> Refus()
        {
            string f = Outils.Fichier();
            foreach (string commande in new[] { "PreUp", "PostUp", "PreDown", "PostDown" })
                yield return new object[] { f.Replace("DNS", commande + " = calc.exe\nDNS") };
            yield return new object[] { f.Replace("DNS", "Jc = 4\nDNS") };
            yield return new object[] { "   " };
            yield return new object[] { "bonjour tout le monde" };
            yield return new object[] { f.Replace("PrivateKey = " + Outils.Cle, "PrivateKey = QUJD") };
            yield return new object[] { f.Replace("PrivateKey = " + Outils.Cle, "PrivateKey = !!!") };
            yield return new object[] { f.Replace("Address = 10.2.0.2/32\n", "") };
            yield return new object[] { f.Substring(0, f.IndexOf("[Peer]")) };
            yield return new object[] { f.Replace("Endpoint = 203.0.113.10:51820\n", "") };
            // 70000 is above the largest port, 65535.
            yield return new object[] { f.Replace(":51820", ":70000") };
            // /33 is longer than the 32 bits of an IPv4 address.
            yield return new object[] { Outils.Fichier("0.0.0.0/33") };
            yield return new object[] { f.Replace("203.0.113.10:51820", "x\" & calc & \":1") };
            yield return new object[] { f + "\n[Interface]\nPrivateKey = " + Outils.Cle + "\n" };
        }

        [Theory]
        [MemberData(nameof(Refus))]
        public void UnFichierDangereuxOuIncompletEstRefuse(string texte)
        {
            // Each case must raise ConfigInvalide specifically, not some other exception.
            Assert.Throws<ConfigInvalide>(() => ConfigWireGuard.Lire(texte));
        }

        [Fact]
        public void LeCoupeCircuitEtLesAvertissements()
        {
            ConfigWireGuard complet = ConfigWireGuard.Lire(Outils.Fichier());
            ConfigWireGuard partiel = ConfigWireGuard.Lire(Outils.Fichier("192.168.1.0/24"));
            ConfigWireGuard deux = ConfigWireGuard.Lire(Outils.Fichier() + "\n[Peer]\nPublicKey = " + Outils.Cle + "\nAllowedIPs = 10.0.0.0/8\nEndpoint = 203.0.113.11:51820\n");
            // Without DNS the kill switch still holds, but a warning is given.
            ConfigWireGuard sansDns = ConfigWireGuard.Lire(Outils.Fichier().Replace("DNS = 10.2.0.1\n", ""));

            Assert.True(complet.CoupeCircuit);
            Assert.Empty(complet.Avertissements());
            Assert.False(partiel.CoupeCircuit);
            Assert.Contains("coupe-circuit ne sera pas actif", partiel.Avertissements().Single());
            Assert.False(deux.CoupeCircuit);
            Assert.Single(deux.Avertissements());
            Assert.True(sansDns.CoupeCircuit);
            Assert.Contains("aucun DNS", sansDns.Avertissements().Single());
        }

        [Fact]
        public void LeBouclierChangeLeDnsDUneCopieSeulement()
        {
            ConfigWireGuard c = ConfigWireGuard.Lire(Outils.Fichier());
            // `AvecBouclier` returns a new object; `c` keeps its own DNS.
            ConfigWireGuard bouclier = c.AvecBouclier();

            Assert.Equal(ConfigWireGuard.DnsBouclier, bouclier.Dns);
            Assert.Equal(new[] { "10.2.0.1" }, c.Dns);
            Assert.True(bouclier.CoupeCircuit);
        }

        [Fact]
        public void SansReseauxRetireLesBlocsDesRoutes()
        {
            ConfigWireGuard c = ConfigWireGuard.Lire(Outils.Fichier());

            List<string> routes = ConfigWireGuard.Lire(c.SansReseaux(new[] { "151.101.1.0/24", "2600:1407:7400::/48" }).Ecrire()).Pairs[0].IpAutorisees;
            Assert.Equal(72, routes.Count);
            Assert.Contains("151.101.0.0/24", routes);
            Assert.DoesNotContain(routes, r => r.StartsWith("151.101.1."));

            // Seul un bloc IPv4 est retiré : ::/0 est tout de même coupé en deux moitiés.
            ConfigWireGuard quatre = c.SansReseaux(new[] { "151.101.1.0/24" });
            Assert.False(quatre.CoupeCircuit);
            Assert.Contains("::/1", quatre.Pairs[0].IpAutorisees);
            Assert.Contains("8000::/1", quatre.Pairs[0].IpAutorisees);

            // An empty exclusion list writes the same text. `c` still has its kill switch
            // afterwards, so the earlier `SansReseaux` calls left it unchanged.
            Assert.Equal(c.Ecrire(), c.SansReseaux(new string[0]).Ecrire());
            Assert.True(c.CoupeCircuit);
        }
    }
}
