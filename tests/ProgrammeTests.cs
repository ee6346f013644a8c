/*
 * Tests the program's command-line check and its in-process helpers: link matching, connection
 * classification, private address detection, server input filters, install command building and
 * parsing of the shared server's response. Only the configuration check starts the real
 * executable, through Outils.Lancer, and reads its exit code and stderr; every other test calls
 * the program's static members directly. The shared server cases start from one JSON response held
 * in a static field, and each theory row alters it with a single Replace, so each refusal comes
 * from that one edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace VPNFacile.Tests
{
    public class ProgrammeTests
    {
        [Fact]
        public void VerifierConfAccepteUnBonFichierEtDitPourquoiElleEnRefuseUnAutre()
        {
            // DossierNeuf only builds a unique path under the temp folder, so the folder is
            // created here; the finally block deletes it recursively even when an assertion fails.
            string dossier = Outils.DossierNeuf();
            Directory.CreateDirectory(dossier);
            try
            {
                string bon = Path.Combine(dossier, "bon.conf"), mauvais = Path.Combine(dossier, "mauvais.conf");
                File.WriteAllText(bon, Outils.Fichier());
                // The bad file is the good file with a PostUp line inserted before DNS inside
                // [Interface], so the command-running directive is its only difference.
                File.WriteAllText(mauvais, Outils.Fichier().Replace("DNS", "PostUp = calc.exe\nDNS"));
                string erreurs;

                // Exit code 0 means accepted and 1 means refused; the second call overwrites
                // erreurs, so the message check reads only the refusal's stderr.
                Assert.Equal(0, Outils.Lancer("--verifier-conf \"" + bon + "\"", out erreurs));
                Assert.Equal(1, Outils.Lancer("--verifier-conf \"" + mauvais + "\"", out erreurs));
                Assert.Contains("lancer des commandes", erreurs);
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }

        /// <summary>
        /// The rows show that the match ignores case in scheme and host and allows one trailing
        /// slash. It rejects another host, an extra path segment, a query, any other argument and
        /// an empty argument; the null row becomes an empty argument list.
        /// </summary>
        [Theory]
        [InlineData(true, "vpnfacile://serveur-cynovia")]
        [InlineData(true, "VPNFacile://Serveur-Cynovia/")]
        [InlineData(false, "vpnfacile://autre")]
        [InlineData(false, "vpnfacile://serveur-cynovia/../x")]
        [InlineData(false, "vpnfacile://serveur-cynovia?x=1")]
        [InlineData(false, "--demo")]
        [InlineData(false, "")]
        [InlineData(false, null)]
        public void SeulLeLienDuServeurCynoviaDemandeUnePlace(bool demande, string argument)
        {
            Assert.Equal(demande, Programme.DemandeServeurCynovia(argument == null ? new string[0] : new[] { argument }));
        }

        /// <summary>
        /// Classer takes a local address, a remote address and the tunnel addresses. Loopback wins
        /// over the tunnel (Local), the tunnel wins over a private remote (Protege), and only a
        /// non-tunnel source with a public remote is Decouvert.
        /// </summary>
        [Fact]
        public void LeRadarClasseDansLOrdreDeSesRegles()
        {
            IPAddress[] tunnel = { IPAddress.Parse("10.2.0.2") };
            IPAddress maison = IPAddress.Parse("192.168.0.50"), internet = IPAddress.Parse("93.184.215.14");

            Assert.Equal(Statut.Local, Radar.Classer(tunnel[0], IPAddress.Loopback, tunnel));
            Assert.Equal(Statut.Protege, Radar.Classer(tunnel[0], IPAddress.Parse("192.168.0.131"), tunnel));
            Assert.Equal(Statut.Local, Radar.Classer(maison, IPAddress.Parse("192.168.0.131"), tunnel));
            Assert.Equal(Statut.Decouvert, Radar.Classer(maison, internet, tunnel));
            Assert.Equal(Statut.Protege, Radar.Classer(tunnel[0], internet, tunnel));
        }

        [Fact]
        public void LesAdressesPriveesSontLocales()
        {
            foreach (string privee in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.1.1", "169.254.0.1", "100.64.0.1", "::ffff:192.168.1.1", "fd42:42:42::1", "fe80::1" })
                Assert.True(Radar.EstPrivee(IPAddress.Parse(privee)), privee);
            foreach (string publique in new[] { "172.32.0.1", "100.128.0.1", "8.8.8.8", "::ffff:8.8.8.8", "2606:4700::1111" })
                Assert.False(Radar.EstPrivee(IPAddress.Parse(publique)), publique);
        }

        [Fact]
        public void LeRadarLitLesVraiesConnexionsDeCePC()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // before the client connects to it.
            TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            try
            {
                int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);

                    // With no tunnel addresses, the expected Local status can only come from the
                    // loopback rule.
                    List<Connexion> liste = Radar.Lire(new IPAddress[0]);

                    // Matching the remote port picks the client's outgoing socket; Single also
                    // fails if that connection is listed twice.
                    Connexion c = liste.Single(x => x.Distante.Equals(IPAddress.Loopback) && x.Port == port);
                    Assert.Equal(Statut.Local, c.Statut);
                    Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, c.Programme);
                    // Listening sockets, whose remote address is unspecified, must be left out.
                    Assert.DoesNotContain(liste, x => x.Distante.Equals(IPAddress.Any) || x.Distante.Equals(IPAddress.IPv6Any));
                }
            }
            finally
            {
                ecoute.Stop();
            }
        }

        [Fact]
        public void LesSaisiesDuServeurSontFiltrees()
        {
            // Each rejected value fails on its own, and the second Assert argument shows which one
            // did; 33 characters is over the user-name limit.
            Assert.True(Serveur.UtilisateurValide("ubuntu"));
            foreach (string u in new[] { "", null, "Root;", "a b", "-x", "a&b", new string('a', 33) })
                Assert.False(Serveur.UtilisateurValide(u), u);
            Assert.True(Serveur.HoteValide("203.0.113.10") && Serveur.HoteValide("vpn.example.net"));
            // Hosts are rejected for spaces, shell characters, quotes, a leading dash that ssh
            // would read as an option, and a trailing dot.
            foreach (string h in new[] { "", "a b", "x&calc", "x\"y", "-oProxyCommand=calc", "x|y", "x;y", "vpn." })
                Assert.False(Serveur.HoteValide(h), h);
            // Paths may contain spaces but not &, quotes, % expansions or line breaks.
            Assert.True(Serveur.CheminSur("C:\\Users\\moi\\ma cle"));
            foreach (string c in new[] { "", null, "C:\\a&b", "C:\\a\"b", "C:\\%TEMP%", "a\nb" })
                Assert.False(Serveur.CheminSur(c), c);
        }

        [Fact]
        public void LInstallationEnvoieLeScriptEmbarqueEtRapporteLeFichierDuPC()
        {
            // The script is an embedded resource and must be a bash script with LF-only line
            // endings before it is copied to the server.
            using (Stream s = typeof(Serveur).Assembly.GetManifestResourceStream("vpn-facile.sh"))
            using (StreamReader r = new StreamReader(s))
            {
                string script = r.ReadToEnd();
                Assert.StartsWith("#!/usr/bin/env bash\n", script);
                Assert.DoesNotContain("\r", script);
            }

            // The arguments are user, host, key path, local script and local output file. A
            // non-root user gets sudo and a quoted -i key, and the client file is written through
            // a redirect.
            string ubuntu = Serveur.FabriquerCommandes("ubuntu", "203.0.113.10", "C:\\cles\\ma cle", "C:\\t\\s.sh", "C:\\t\\pc.conf");
            Assert.Contains("scp -o StrictHostKeyChecking=accept-new -i \"C:\\cles\\ma cle\" \"C:\\t\\s.sh\" ubuntu@203.0.113.10:vpn-facile.sh", ubuntu);
            Assert.Contains("\"sudo bash vpn-facile.sh installer\"", ubuntu);
            Assert.Contains("\"sudo cat /etc/wireguard/clients/pc.conf\" > \"C:\\t\\pc.conf\"", ubuntu);

            // For root with no key, neither sudo nor -i appears.
            string root = Serveur.FabriquerCommandes("root", "203.0.113.10", null, "C:\\t\\s.sh", "C:\\t\\pc.conf");
            Assert.DoesNotContain("sudo", root);
            Assert.DoesNotContain("-i ", root);
            Assert.Contains("\"bash vpn-facile.sh installer\"", root);

            // Each invalid input makes FabriquerCommandes throw instead of producing a command.
            Assert.Throws<ArgumentException>(() => Serveur.FabriquerCommandes("root", "x&calc", null, "a", "b"));
            Assert.Throws<ArgumentException>(() => Serveur.FabriquerCommandes("Root;", "vpn.example.net", null, "a", "b"));
            Assert.Throws<ArgumentException>(() => Serveur.FabriquerCommandes("root", "vpn.example.net", "C:\\a&b", "a", "b"));
        }

        /// <summary>
        /// The expected server key differs from Outils.Cle, so passing Outils.Cle as the expected
        /// key in a theory row creates a mismatch.
        /// </summary>
        static readonly string CleServeur = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
        static readonly string Reponse = "{\"adresses\":[\"10.66.128.1/32\",\"fd42:42:42::8001/128\"],\"cleServeur\":\"" + CleServeur
            + "\",\"pointAcces\":\"203.0.113.10:51820\",\"dns\":[\"9.9.9.9\"]}";

        [Fact]
        public void LaReponseDuServeurPartageDevientUnFichierQuiPasseToutParLeTunnel()
        {
            // The arguments are the client private key, the JSON text and the expected server key.
            ConfigWireGuard c = ServeurPartage.Fabriquer(Outils.Cle, Reponse, CleServeur);

            Assert.Equal(new[] { "10.66.128.1/32", "fd42:42:42::8001/128" }, c.Adresses);
            Assert.Equal("203.0.113.10:51820", c.NomServeur);
            Assert.Equal(Outils.Cle, c.ClePrivee);
            // The built file keeps the connection alive every 25 seconds, turns the kill switch on
            // and raises no warnings.
            Assert.Equal(25, c.Pairs[0].Keepalive);
            Assert.True(c.CoupeCircuit);
            Assert.Empty(c.Avertissements());
            // Passing null as the expected key still yields a configuration.
            Assert.NotNull(ServeurPartage.Fabriquer(Outils.Cle, Reponse, null));
        }

        /// <summary>
        /// The rows are a wrong expected key, text that is not JSON, a missing addresses field, an
        /// address string instead of an array, a newline plus PostUp in the endpoint, a newline
        /// plus [Peer] in an address, a space in the endpoint and a corrupted server key.
        /// </summary>
        [Theory]
        [InlineData("{\"adresses\"", "{\"adresses\"", true)]
        [InlineData("{\"adresses\"", "pas du json", false)]
        [InlineData("\"adresses\":[\"10.66.128.1/32\",\"fd42:42:42::8001/128\"],", "", false)]
        [InlineData("\"adresses\":[\"10.66.128.1/32\",", "\"adresses\":\"10.66.128.1/32\",\"x\":[", false)]
        [InlineData("203.0.113.10:51820", "203.0.113.10:51820\\nPostUp = calc", false)]
        [InlineData("10.66.128.1/32", "10.66.128.1/32\\n[Peer]", false)]
        [InlineData("203.0.113.10:51820", "x y", false)]
        [InlineData("\"cleServeur\":\"", "\"cleServeur\":\"abc", false)]
        public void UneReponseDouteuseEstRefusee(string avant, string apres, bool autreCle)
        {
            Assert.Throws<ConfigInvalide>(() => ServeurPartage.Fabriquer(Outils.Cle, Reponse.Replace(avant, apres), autreCle ? Outils.Cle : null));
        }
    }
}
