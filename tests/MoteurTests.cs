/*
 * Tests `Analyse` on sample wg.exe output, including CRLF lines, and the byte-size formatting.
 * Also tests the bounds of `EtatTunnel.Connecte`, all without running any process.
 */
using Xunit;

namespace VPNFacile.Tests
{
    public class MoteurTests
    {
        [Fact]
        public void AnalyseLitCeQueDitWg()
        {
            // A timestamp of 0, or empty output, means no handshake and gives -1.
            Assert.Equal(-1, Analyse.SecondesDepuisEchange("abc=\t0\n", 1000));
            Assert.Equal(-1, Analyse.SecondesDepuisEchange("", 1000));
            Assert.Equal(10, Analyse.SecondesDepuisEchange("abc=\t990\r\ndef=\t0\r\nghi=\t900\r\n", 1000));

            long recus, envoyes;
            Analyse.Transfert("abc=\t100\t20\ndef=\t5\t1\n", out recus, out envoyes);
            Assert.Equal(105, recus);
            Assert.Equal(21, envoyes);

            Assert.Equal("512 o", Analyse.Taille(512));
            Assert.Equal("1,5 Ko", Analyse.Taille(1536));
            // 12897485 / 1024 / 1024 is about 12.30, written with a decimal comma.
            Assert.Equal("12,3 Mo", Analyse.Taille(12897485));
            Assert.Equal("1,2 Go", Analyse.Taille(1288490189));
        }

        [Fact]
        public void ConnecteDemandeUnServiceActifEtUnEchangeDeMoinsDe180Secondes()
        {
            Assert.False(new EtatTunnel { SecondesDepuisEchange = 1 }.Connecte);
            Assert.False(new EtatTunnel { ServiceActif = true }.Connecte);
            // 180 seconds is already too old; 179 still counts as connected.
            Assert.False(new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = 180 }.Connecte);
            Assert.True(new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = 0 }.Connecte);
            Assert.True(new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = 179 }.Connecte);
        }
    }
}
