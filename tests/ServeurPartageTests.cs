/*
 * Runs ServeurPartage.Demander and AdresseVisible.Trouver against a Python stub on loopback,
 * reached through VPNFACILE_* environment variables. ServeurFictif starts the script on port 0,
 * reads its bound address from the first stdout line, points VPNFACILE_SERVEUR_PARTAGE at it and
 * kills the process on Dispose. Each test sets the variables it relies on before calling the
 * program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VPNFacile.Tests
{
    // Les réglages VPNFACILE_* valent pour tout le processus : ces tests restent dans une seule classe.
    public class ServeurPartageTests
    {
        // stubs/serveur-partage.py sur un port libre de 127.0.0.1.
        sealed class ServeurFictif : IDisposable
        {
            readonly Process processus;
            public readonly string Adresse;

            public ServeurFictif(string options)
            {
                string script = Path.Combine(Path.GetDirectoryName(Outils.Exe), "serveur-partage.py");
                // The stub receives ServeurPartage.CleAttendue as its key, and the first test
                // expects that value as the peer's public key; options are appended as given.
                processus = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --cle " + ServeurPartage.CleAttendue + " " + options)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // ReadLine blocks until the stub prints the address it bound to.
                Adresse = processus.StandardOutput.ReadLine();
                // Sans lui, le réglage vide renverrait le programme vers l'adresse fixe du vrai serveur.
                if (Adresse == null)
                {
                    throw new InvalidOperationException("serveur-partage.py n'a pas démarré.");
                }
                Environment.SetEnvironmentVariable("VPNFACILE_SERVEUR_PARTAGE", Adresse);
            }

            public void Dispose()
            {
                processus.Kill();
                processus.Dispose();
            }
        }

        [Fact]
        public void UnePlaceDuServeurDonneUnFichierPret()
        {
            using (new ServeurFictif("--point-acces 127.0.0.1:51820"))
            {
                ConfigWireGuard c = ServeurPartage.Demander(new MoteurDemo());

                Assert.Equal(new[] { "10.66.128.1/32", "fd42:42:42::8001/128" }, c.Adresses);
                Assert.Equal("127.0.0.1:51820", c.NomServeur);
                Assert.Equal(ServeurPartage.CleAttendue, c.Pairs[0].ClePublique);
            }
        }

        [Theory]
        [InlineData("--places 1", "complet")]
        [InlineData("--limite 1", "Trop de demandes")]
        public void UnRefusDuServeurEstExpliqueEnFrancais(string options, string message)
        {
            using (new ServeurFictif(options))
            {
                // With one place or a limit of one, the first request succeeds and the second is
                // refused; the refusal must surface as InvalidOperationException carrying the
                // French message.
                ServeurPartage.Demander(new MoteurDemo());
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => ServeurPartage.Demander(new MoteurDemo()));
                Assert.Contains(message, e.Message);
            }
        }

        [Fact]
        public void UnServeurMuetEstSignale()
        {
            // Binding port 0 and then stopping leaves a port with no listener, so the request
            // meets a refused connection.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Environment.SetEnvironmentVariable("VPNFACILE_SERVEUR_PARTAGE", "http://127.0.0.1:" + port);

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => ServeurPartage.Demander(new MoteurDemo()));
            Assert.Contains("ne répond pas", e.Message);
        }

        [Fact]
        public void LAdresseVisibleEstCelleQueVoitLeService()
        {
            using (ServeurFictif serveur = new ServeurFictif(""))
            {
                Environment.SetEnvironmentVariable("VPNFACILE_ADRESSE_VISIBLE", serveur.Adresse + "/");
                Assert.Equal("127.0.0.1", AdresseVisible.Trouver());

                Environment.SetEnvironmentVariable("VPNFACILE_ADRESSE_VISIBLE", serveur.Adresse + "/cle");
                Assert.ThrowsAny<Exception>(() => AdresseVisible.Trouver());
            }
        }
    }
}
