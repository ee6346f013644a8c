/*
 * Exercises `Coffre` in a fresh folder without ACL protection. Checks the empty-start defaults,
 * and that `Enregistrer` keeps the provider's DNS in the original while the WireGuard file gets
 * the shield DNS. Also checks that saved sites are cleaned, and that `Exclure` rewrites only the
 * WireGuard file. Each test deletes its folder in `finally`.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VPNFacile.Tests
{
    public class CoffreTests
    {
        [Fact]
        public void LeCoffreGardeLOriginalEtEcritLeFichierDeWireGuard()
        {
            string dossier = Outils.DossierNeuf();
            try
            {
                // Passing false skips `ReserverAuxAdministrateurs`, so the test needs no
                // administrator rights to delete the folder afterwards.
                Coffre co = new Coffre(dossier, false);
                Assert.Null(co.Charger());
                Assert.False(co.Bouclier);
                Assert.Empty(co.Sites);
                Assert.Equal(Path.Combine(dossier, Coffre.Tunnel + ".conf"), co.Chemin);

                co.Enregistrer(ConfigWireGuard.Lire(Outils.Fichier()), true);
                Assert.True(co.Bouclier);
                Assert.Equal(ConfigWireGuard.DnsBouclier, ConfigWireGuard.Lire(File.ReadAllText(co.Chemin)).Dns);
                // `Charger` reads original.txt, which keeps the provider's DNS even with the
                // shield on.
                Assert.Equal(new[] { "10.2.0.1" }, co.Charger().Dns);

                co.Enregistrer(co.Charger(), false);
                Assert.False(co.Bouclier);
                Assert.Equal(new[] { "10.2.0.1" }, ConfigWireGuard.Lire(File.ReadAllText(co.Chemin)).Dns);
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }

        [Fact]
        public void LesSitesSontNettoyesEtExclureNeChangeQueLeFichierDeWireGuard()
        {
            string dossier = Outils.DossierNeuf();
            try
            {
                Coffre co = new Coffre(dossier, false);
                co.EnregistrerSites(new[] { "https://www.reddit.com/r/x", "reddit.com", "pas un site", "eBay.ca" });
                Assert.Equal(new[] { "reddit.com", "ebay.ca" }, co.Sites);
                // A second instance reads the same sites.txt, showing the list is on disk.
                Assert.Equal(new[] { "reddit.com", "ebay.ca" }, new Coffre(dossier, false).Sites);

                co.Enregistrer(ConfigWireGuard.Lire(Outils.Fichier()), true);
                co.Exclure(new[] { "151.101.1.0/24" });
                ConfigWireGuard tunnel = ConfigWireGuard.Lire(File.ReadAllText(co.Chemin));
                // After exclusion the WireGuard file no longer has the kill switch, while the
                // original still has it. Saving again rewrites the full routes.
                Assert.False(tunnel.CoupeCircuit);
                Assert.DoesNotContain(tunnel.Pairs[0].IpAutorisees, r => r.StartsWith("151.101.1."));
                Assert.Equal(ConfigWireGuard.DnsBouclier, tunnel.Dns);
                Assert.True(co.Charger().CoupeCircuit);

                co.Enregistrer(co.Charger(), true);
                Assert.True(ConfigWireGuard.Lire(File.ReadAllText(co.Chemin)).CoupeCircuit);
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }
    }
}
