using System;
using System.IO;
using Xunit;

namespace VPNFacile.Tests
{
    // La démonstration, lancée comme un utilisateur la lance (sous Xvfb ici). Ses lancements se
    // suivent : elle repart chaque fois d'un même dossier vide.
    public class DemoTests
    {
        [Theory]
        [InlineData("--parcours")]
        [InlineData("--sans-fichier vpnfacile://serveur-cynovia --parcours")]
        [InlineData("--radar")]
        public void LaDemoVaJusquAuBout(string options)
        {
            string image = Path.Combine(Path.GetTempPath(), "VPNFacileDemo-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                string erreurs;
                Assert.Equal(0, Outils.Lancer("--demo " + options + " \"" + image + "\"", out erreurs));
                Assert.True(File.Exists(image), erreurs);
            }
            finally
            {
                File.Delete(image);
            }
        }
    }
}
