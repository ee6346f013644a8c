/*
 * Runs a fixed series of self-checks over WireGuard file parsing, kill-switch detection, handshake
 * analysis, server command building, the demo engine, folder permissions, the ad shield, the
 * connection radar, the shared server, the circle link and per-site VPN exclusion. Every check
 * goes through Verifier, which appends an OK or ECHEC line to the shared Journal buffer and counts
 * failures in echecs. Lancer calls each group in turn, then writes the whole log to the given path
 * and turns the failure count into an exit code. Nothing resets the shared state, so a second call
 * in the same process would add to the earlier log and failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace VPNFacile
{
    /// <summary>
    /// Essai automatisé. Il sert à vérifier le programme sans que personne
    /// n'ait à cliquer.
    /// </summary>
    internal static class Autotest
    {
        /// <summary>
        /// Failure count shared by every check. Only Verifier increments it, and Lancer reads it at
        /// the end to choose the summary line and the exit code.
        /// </summary>
        private static int echecs;

        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise. The log file is written only after
        /// all groups return, so an exception that no group catches ends the run with no file.
        /// </summary>
        public static int Lancer(string sortie)
        {
            TesterLecture();
            TesterCoupeCircuit();
            TesterAnalyse();
            TesterServeur();
            TesterMoteurDemo();
            TesterDroits();
            TesterBouclier();
            TesterRadar();
            TesterServeurPartage();
            TesterLienCercle();
            TesterSitesSansVpn();

            Journal.AppendLine(echecs == 0 ? "TOUT EST BON" : echecs + " ECHEC(S)");
            // Writes the whole log in one call, replacing any file already at that path.
            File.WriteAllText(sortie, Journal.ToString());
            return echecs == 0 ? 0 : 1;
        }

        // -------------------------------------------------------------- lecture

        private static void TesterLecture()
        {
            // Uses Windows line endings and '#' comment lines, as provider exports do, to show
            // that Lire accepts both.
            ConfigWireGuard c = ConfigWireGuard.Lire(
                "[Interface]\r\n# Key for pc\r\n# Bouncing = 1\r\n" +
                "PrivateKey = " + Cle + "\r\n" +
                "Address = 10.2.0.2/32\r\nDNS = 10.2.0.1\r\n\r\n" +
                "[Peer]\r\n# CH#5\r\nPublicKey = " + Cle + "\r\n" +
                "AllowedIPs = 0.0.0.0/0, ::/0\r\nEndpoint = 203.0.113.10:51820\r\n");

            Verifier("lit un fichier de fournisseur", c.Pairs.Count == 1 && c.Dns[0] == "10.2.0.1");
            Verifier("garde les routes", c.Pairs[0].IpAutorisees.SequenceEqual(new[] { "0.0.0.0/0", "::/0" }));

            // Round trip: the text from Ecrire must parse again and write back identically, so
            // Ecrire's output stays valid input for Lire.
            ConfigWireGuard relue = ConfigWireGuard.Lire(c.Ecrire());
            Verifier("réécriture relisible et identique", relue.Ecrire() == c.Ecrire());
            Verifier("réécriture sans les commentaires", !c.Ecrire().Contains("#"));

            // NomServeur keeps the host exactly as written plus the port, for a domain name and
            // for a bracketed IPv6 literal alike.
            Verifier("lit les noms de domaine", ConfigWireGuard.Lire(Fichier().Replace("203.0.113.10", "ch-5.example.net")).NomServeur == "ch-5.example.net:51820");
            Verifier("lit IPv6 entre crochets", ConfigWireGuard.Lire(Fichier().Replace("203.0.113.10", "[2001:db8::1]")).NomServeur == "[2001:db8::1]:51820");
            // A bare address is expected to come back with /32 added.
            Verifier("adresse sans masque complétée", ConfigWireGuard.Lire(Fichier().Replace("10.2.0.2/32", "10.2.0.2")).Adresses[0] == "10.2.0.2/32");

            // Each hook key is added to the Interface section with a program name as its value,
            // and every one of them must make Lire throw ConfigInvalide.
            foreach (string cle in new[] { "PreUp", "PostUp", "PreDown", "PostDown" })
                Refuse(cle, Fichier(cle + " = calc.exe\n"));

            // Any Interface key outside the set the parser knows must also be refused, not passed
            // through.
            Refuse("réglage inconnu", Fichier("Jc = 4\n"));
            Refuse("fichier vide", "   ");
            Refuse("pas un fichier WireGuard", "bonjour tout le monde");
            // Both keys are replaced with text that is too short or not Base64, to check that key
            // content is validated and not only checked for presence.
            Refuse("clé trop courte", Fichier().Replace("PrivateKey = " + Cle, "PrivateKey = QUJD"));
            Refuse("clé illisible", Fichier().Replace("PrivateKey = " + Cle, "PrivateKey = !!!"));
            Refuse("sans adresse", Fichier().Replace("Address = 10.2.0.2/32\n", ""));
            Refuse("sans serveur", "[Interface]\nPrivateKey = " + Cle + "\nAddress = 10.2.0.2/32\n");
            Refuse("sans Endpoint", Fichier().Replace("Endpoint = 203.0.113.10:51820\n", ""));
            // 70000 is above the 65535 maximum for a port, and /33 is above the 32 bits of an IPv4
            // address.
            Refuse("port impossible", Fichier().Replace(":51820", ":70000"));
            Refuse("masque impossible", Fichier("", "", "0.0.0.0/33"));
            // A quote and '&' in the Endpoint would change the meaning of any command line built
            // from it, so the parser must reject them.
            Refuse("Endpoint avec commande", Fichier().Replace("203.0.113.10:51820", "x\" & calc & \":1"));
            Refuse("deux sections Interface", Fichier() + "\n[Interface]\nPrivateKey = " + Cle + "\n");
        }

        // ---------------------------------------------------------- coupe-circuit

        private static void TesterCoupeCircuit()
        {
            // Both a full IPv4 and IPv6 route set and IPv4 alone must count as sending all traffic
            // through the tunnel.
            Verifier("coupe-circuit : tout le trafic", ConfigWireGuard.Lire(Fichier("", "", "0.0.0.0/0, ::/0")).CoupeCircuit);
            Verifier("coupe-circuit : IPv4 seul", ConfigWireGuard.Lire(Fichier("", "", "0.0.0.0/0")).CoupeCircuit);

            ConfigWireGuard partiel = ConfigWireGuard.Lire(Fichier("", "", "192.168.1.0/24"));
            // A single private route leaves other traffic outside the tunnel; the parser must
            // report no kill switch and exactly one warning.
            Verifier("pas de coupe-circuit : trafic partiel", !partiel.CoupeCircuit && partiel.Avertissements().Count == 1);

            ConfigWireGuard deux = ConfigWireGuard.Lire(Fichier("", "", "0.0.0.0/0, ::/0") +
                "\n[Peer]\nPublicKey = " + Cle + "\nAllowedIPs = 10.0.0.0/8\nEndpoint = 203.0.113.11:51820\n");
            Verifier("pas de coupe-circuit : deux serveurs", !deux.CoupeCircuit && deux.Avertissements().Count == 1);

            ConfigWireGuard sansDns = ConfigWireGuard.Lire(Fichier().Replace("DNS = 10.2.0.1\n", ""));
            // With the DNS line removed, only one warning is expected, and the default file is the
            // zero-warning baseline.
            Verifier("avertit si aucun DNS", sansDns.Avertissements().Count == 1);
            Verifier("aucun avertissement si tout va bien", ConfigWireGuard.Lire(Fichier()).Avertissements().Count == 0);
        }

        // ---------------------------------------------------------------- analyse

        private static void TesterAnalyse()
        {
            // The handshake text is tab-separated, one peer per line; a timestamp of 0 means no
            // handshake yet and must give -1, like an empty reply. Example: timestamp 990 with
            // "now" at 1000 gives 10 seconds.
            Verifier("jamais d'échange", Analyse.SecondesDepuisEchange("abc=\t0\n", 1000) == -1);
            Verifier("réponse vide", Analyse.SecondesDepuisEchange("", 1000) == -1);
            Verifier("échange récent", Analyse.SecondesDepuisEchange("abc=\t990\n", 1000) == 10);

            long reçu, envoyé;
            // On a transfer line, the first number after the key is read into the received total
            // and the second into the sent total.
            Analyse.Transfert("abc=\t100\t20\n", out reçu, out envoyé);
            Verifier("transfert", reçu == 100 && envoyé == 20);

            // Connecte needs both an active service and a recent handshake. Per these cases, 5
            // seconds counts as connected and 900 does not.
            Verifier("service arrêté : pas connecté", !new EtatTunnel { SecondesDepuisEchange = 1 }.Connecte);
            Verifier("service actif sans échange : pas connecté", !new EtatTunnel { ServiceActif = true }.Connecte);
            Verifier("échange trop ancien : pas connecté", !new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = 900 }.Connecte);
            Verifier("échange récent : connecté", new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = 5 }.Connecte);
        }

        // ---------------------------------------------------------------- serveur

        private static void TesterServeur()
        {
            Verifier("adresse IP acceptée", Serveur.HoteValide("203.0.113.10"));
            Verifier("nom de domaine accepté", Serveur.HoteValide("vpn.example.net"));
            // Each rejected host contains a space, a shell metacharacter, a quote, or starts with
            // a dash, which a command-line tool could read as an option.
            foreach (string hote in new[] { "", "a b", "x&calc", "x\"y", "-oProxyCommand=calc", "x|y", "x;y" })
                Verifier("hôte refusé : " + hote, !Serveur.HoteValide(hote));

            Verifier("utilisateur accepté", Serveur.UtilisateurValide("ubuntu"));
            foreach (string u in new[] { "", "Root;", "a b", "-x", "a&b" })
                Verifier("utilisateur refusé : " + u, !Serveur.UtilisateurValide(u));

            // Key and file paths end up inside quoted command lines, so '&' and a double quote
            // must be refused there too.
            Verifier("chemin avec & refusé", !Serveur.CheminSur("C:\\a&b\\cle"));
            Verifier("chemin avec guillemet refusé", !Serveur.CheminSur("C:\\a\"b"));

            // The key path contains a space, and the test expects it wrapped in double quotes
            // after -i.
            string commandes = Serveur.FabriquerCommandes("ubuntu", "203.0.113.10", "C:\\cles\\ma cle", "C:\\t\\s.sh", "C:\\t\\pc.conf");
            Verifier("commandes : sudo si pas root", commandes.Contains("\"sudo bash vpn-facile.sh installer\""));
            Verifier("commandes : clé entre guillemets", commandes.Contains("-i \"C:\\cles\\ma cle\""));

            // For root no sudo prefix is expected, and a null key path must be accepted.
            string surRoot = Serveur.FabriquerCommandes("root", "203.0.113.10", null, "C:\\t\\s.sh", "C:\\t\\pc.conf");
            Verifier("commandes : pas de sudo pour root", !surRoot.Contains("sudo") && surRoot.Contains("\"bash vpn-facile.sh installer\""));

            // FabriquerCommandes checks the host itself and throws ArgumentException, so callers
            // cannot skip HoteValide.
            try { Serveur.FabriquerCommandes("root", "x&calc", null, "a", "b"); Verifier("commandes : hôte dangereux refusé", false); }
            catch (ArgumentException) { Verifier("commandes : hôte dangereux refusé", true); }

            // The server install script is read from the assembly's embedded resources under this
            // exact name. A missing resource gives a null stream, and the reader then throws.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("vpn-facile.sh"))
            using (StreamReader r = new StreamReader(s))
            {
                string script = r.ReadToEnd();
                Verifier("script serveur embarqué", script.StartsWith("#!/usr/bin/env bash"));
                // bash run on the server fails on carriage returns, so the embedded script must
                // use Unix line endings only.
                Verifier("script serveur sans fins de ligne Windows", !script.Contains("\r"));
            }
        }

        // ---------------------------------------------------------- service démo

        private static void TesterMoteurDemo()
        {
            // The demo engine must follow the same cycle as the real one: disconnected at start,
            // connected after Connecter, service stopped after Deconnecter.
            MoteurDemo m = new MoteurDemo();
            Verifier("démo : déconnectée au départ", !m.Lire().Connecte);
            m.Connecter("x");
            Verifier("démo : connectée", m.Lire().Connecte);
            m.Deconnecter();
            Verifier("démo : déconnectée à la fin", !m.Lire().ServiceActif);
        }


        /// <summary>
        /// Le bouclier contre les pubs : une copie de la configuration avec le
        /// DNS d'AdGuard, le reste ne change pas. Le coffre garde l'original et
        /// écrit la copie dans le fichier de WireGuard.
        /// </summary>
        private static void TesterBouclier()
        {
            ConfigWireGuard c = ConfigWireGuard.Lire(Fichier());

            // AvecBouclier must return a copy: the shielded DNS list on the new object, the
            // provider DNS still on the original, and the routes unchanged, so the kill switch
            // stays on.
            ConfigWireGuard bouclier = c.AvecBouclier();
            Verifier("bouclier : DNS AdGuard", bouclier.Dns.SequenceEqual(ConfigWireGuard.DnsBouclier));
            Verifier("bouclier : l'original ne change pas", c.Dns.SequenceEqual(new[] { "10.2.0.1" }));
            Verifier("bouclier : coupe-circuit gardé", bouclier.CoupeCircuit);

            // A new GUID-based folder for each run, so nothing left from an earlier run can affect
            // the result.
            string dossier = Path.Combine(Path.GetTempPath(), "VPNFacileTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Enregistrer with true keeps the provider file and writes the shielded copy to
                // Chemin. Charger must still return the provider's DNS.
                Coffre co = new Coffre(dossier, false);
                co.Enregistrer(c, true);
                Verifier("coffre : bouclier mémorisé", co.Bouclier);
                Verifier("coffre : WireGuard reçoit le DNS du bouclier", File.ReadAllText(co.Chemin).Contains("94.140.14.14"));
                Verifier("coffre : l'original est gardé", co.Charger().Dns.SequenceEqual(new[] { "10.2.0.1" }));

                // Sans le bouclier, WireGuard reprend le DNS du fournisseur.
                co.Enregistrer(co.Charger(), false);
                Verifier("coffre : bouclier retiré", !co.Bouclier && File.ReadAllText(co.Chemin).Contains("10.2.0.1"));
            }
            finally
            {
                // Cleanup errors are swallowed so that a folder which cannot be deleted does not
                // abort the remaining groups.
                try { Directory.Delete(dossier, true); } catch (Exception) { }
            }
        }


        /// <summary>
        /// Radar : chaque connexion est classée selon qu'elle passe par le VPN,
        /// reste à la maison ou part à découvert. On teste aussi qu'il lit,
        /// vraiment, les connexions du PC.
        /// </summary>
        private static void TesterRadar()
        {
            // Classer receives the local address, the remote address and the tunnel's own
            // addresses. Traffic from a tunnel address is protected, other traffic to a public
            // address is exposed, and traffic to a private address or loopback is local.
            IPAddress[] vpn = { IPAddress.Parse("10.2.0.2") };
            IPAddress maison = IPAddress.Parse("192.168.0.50");
            IPAddress internet = IPAddress.Parse("93.184.215.14");

            Verifier("radar : par le tunnel = protégé", Radar.Classer(vpn[0], internet, vpn) == Statut.Protege);
            Verifier("radar : hors tunnel = à découvert", Radar.Classer(maison, internet, vpn) == Statut.Decouvert);
            Verifier("radar : appareil de la maison = local", Radar.Classer(maison, IPAddress.Parse("192.168.0.131"), vpn) == Statut.Local);
            Verifier("radar : boucle locale = local", Radar.Classer(IPAddress.Loopback, IPAddress.Loopback, vpn) == Statut.Local);

            Verifier("radar : IPv6 privée",
                Radar.EstPrivee(IPAddress.Parse("fd42:42:42::1")) && Radar.EstPrivee(IPAddress.Parse("fe80::1")));
            Verifier("radar : IPv6 publique", !Radar.EstPrivee(IPAddress.Parse("2606:4700::1111")));
            Verifier("radar : 172.32 est publique", !Radar.EstPrivee(IPAddress.Parse("172.32.0.1")));

            // Reads this machine's real connection table, so the check fails on a machine with no
            // open connection. Every entry must have a nonzero port and a non-null program.
            List<Connexion> vraies = Radar.Lire(new IPAddress[0]);
            Verifier("radar : lit les vraies connexions de ce PC (" + vraies.Count + ")",
                vraies.Count > 0 && vraies.All(x => x.Port > 0 && x.Programme != null));
            Verifier("radar : démo VPN allumé, rien à découvert", Radar.Demo(true).All(x => x.Statut != Statut.Decouvert));
        }

        // -------------------------------------------------------- serveur partagé

        private static void TesterServeurPartage()
        {
            // A second 32-byte Base64 key, different from Cle, so that the check against the
            // expected server key can tell the two apart.
            string cleServeur = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
            string reponse = "{\"adresses\":[\"10.66.128.1/32\",\"fd42:42:42::8001/128\"],\"cleServeur\":\"" + cleServeur +
                             "\",\"pointAcces\":\"203.0.113.10:51820\",\"dns\":[\"9.9.9.9\"]}";

            // Fabriquer builds a full config from the client's own private key and the server's
            // JSON reply. A null expected key is accepted here, while a wrong one must throw.
            ConfigWireGuard c = ServeurPartage.Fabriquer(Cle, reponse, null);
            Verifier("serveur partagé : fichier monté", c.Adresses[0] == "10.66.128.1/32" && c.NomServeur == "203.0.113.10:51820");
            Verifier("serveur partagé : coupe-circuit actif", c.CoupeCircuit && c.Avertissements().Count == 0);
            Verifier("serveur partagé : garde ma clé privée", c.ClePrivee == Cle);
            Verifier("serveur partagé : bonne clé du serveur acceptée", ServeurPartage.Fabriquer(Cle, reponse, cleServeur) != null);

            // Runs Fabriquer and counts any ConfigInvalide as a pass. Any other exception type
            // escapes the group.
            Action<string, string, string> refuse = (nom, json, attendue) =>
            {
                try { ServeurPartage.Fabriquer(Cle, json, attendue); Verifier("serveur partagé refuse : " + nom, false); }
                catch (ConfigInvalide) { Verifier("serveur partagé refuse : " + nom, true); }
            };

            // Passing Cle as the expected key while the reply carries cleServeur must fail, so a
            // reply signed by another server key is refused.
            refuse("autre clé de serveur (espion)", reponse, Cle);
            refuse("réponse illisible", "pas du json", null);
            refuse("sans adresse", reponse.Replace("\"adresses\":[\"10.66.128.1/32\",\"fd42:42:42::8001/128\"],", ""), null);
            // In C# source "\\n" writes the JSON escape \n, which the JSON reader decodes to a
            // real newline. That would add an extra line, such as a hook or a new section, to the
            // generated file unless the value is rejected.
            refuse("ligne cachée dans l'adresse du serveur", reponse.Replace("203.0.113.10:51820", "203.0.113.10:51820\\nPostUp = calc"), null);
            refuse("ligne cachée dans une adresse", reponse.Replace("10.66.128.1/32", "10.66.128.1/32\\n[Peer]"), null);
            refuse("point d'accès invalide", reponse.Replace("203.0.113.10:51820", "x y"), null);
            refuse("clé du serveur invalide", reponse.Replace(cleServeur, "abc"), null);
        }

        // ------------------------------------------------------------ lien du cercle

        /// <summary>
        /// Le lien du bouton du cercle demande, à ce PC, de monter son accès au serveur personnel.
        /// Il ne doit ouvrir que ce chemin-là : ni autre chemin, ni argument caché
        /// derrière une barre.
        /// </summary>
        private static void TesterLienCercle()
        {
            // Only the single path serveur-cynovia is accepted, with or without one trailing slash
            // and in any letter case.
            Verifier("lien Cercle : accepté", Programme.DemandeServeurCynovia(new[] { "vpnfacile://serveur-cynovia" }));
            Verifier("lien Cercle : avec barre finale", Programme.DemandeServeurCynovia(new[] { "vpnfacile://serveur-cynovia/" }));
            Verifier("lien Cercle : majuscules", Programme.DemandeServeurCynovia(new[] { "VPNFacile://Serveur-Cynovia" }));
            // Another path, a dot-dot path, a query string, a command-line flag or an empty string
            // must all be refused, as must an empty argument list.
            foreach (string chemin in new[] { "vpnfacile://autre", "vpnfacile://serveur-cynovia/../x", "vpnfacile://serveur-cynovia?x=1", "--demo", "" })
                Verifier("lien Cercle : refusé " + chemin, !Programme.DemandeServeurCynovia(new[] { chemin }));
            Verifier("lien Cercle : sans argument", !Programme.DemandeServeurCynovia(new string[0]));
        }


        /// <summary>
        /// Un site qui refuse le VPN, un nom saisi n'importe comment, les adresses qui le couvrent,
        /// et l'effet que ça doit avoir sur le fichier WireGuard : pas de coupe-circuit, plus rien
        /// à l'adresse vérifiée.
        /// </summary>
        private static void TesterSitesSansVpn()
        {
            Verifier("site : lien complet", SitesSansVpn.NomDepuisLien("https://www.reddit.com/r/quebec?x=1") == "reddit.com");
            Verifier("site : nom seul", SitesSansVpn.NomDepuisLien("eBay.ca") == "ebay.ca");
            Verifier("site : sous-domaine gardé", SitesSansVpn.NomDepuisLien("ici.radio-canada.ca/info") == "ici.radio-canada.ca");
            // An accented name must come back in its ASCII-compatible xn-- form, as DNS requires.
            Verifier("site : accents", SitesSansVpn.NomDepuisLien("https://météo.ca") == "xn--mto-bmab.ca");
            // Refused inputs: no dot, a scheme other than http or https, a script, an IP literal,
            // a file URL, a space in the host, or a single-label name.
            foreach (string mal in new[] { "", "   ", "bonjour", "ftp://site.ca", "javascript:alert(1)", "http://192.168.0.1", "file://c:/x", "http://a b.ca", "localhost" })
                Verifier("site : refusé « " + mal + " »", SitesSansVpn.NomDepuisLien(mal) == null);

            Verifier("site : bloc IPv4 /24", SitesSansVpn.Reseau(IPAddress.Parse("151.101.1.140")) == "151.101.1.0/24");
            Verifier("site : bloc IPv6 /48", SitesSansVpn.Reseau(IPAddress.Parse("2600:1407:7400:c91::fe9")) == "2600:1407:7400::/48");
            Verifier("site : réseau local ignoré", SitesSansVpn.Reseau(IPAddress.Parse("192.168.0.5")) == null && SitesSansVpn.Reseau(IPAddress.Parse("127.0.0.1")) == null);

            // 0.0.0.0/0 moins un /24 : 24 blocs. Le bloc du site a disparu et le bloc
            // d'à côté est resté.
            List<string> trouves = SitesSansVpn.Soustraire("0.0.0.0/0", new[] { "151.101.1.0/24" });
            // Sums the block sizes, 2^(32 - prefix). Removing a /24 from /0 keeps the sibling half
            // at each prefix from /1 to /24: 2^31 + … + 2^8 = 2^32 − 2^8, i.e. 24 blocks covering
            // everything but 256 addresses.
            double total = trouves.Sum(r => Math.Pow(2, 32 - int.Parse(r.Split('/')[1])));
            Verifier("soustraction : 24 blocs", trouves.Count == 24);
            Verifier("soustraction : tout le reste couvert", total == Math.Pow(2, 32) - 256);
            Verifier("soustraction : bloc absent", !trouves.Any(r => Contient(r, "151.101.1.140")) && trouves.Any(r => Contient(r, "151.101.2.1")));

            // The same /24 is listed twice; the expected total of 2^32 − 512 shows the duplicate
            // is removed only once. The IPv6 list mixes in an IPv4 block, which must not disturb
            // the IPv6 result.
            List<string> deux = SitesSansVpn.Soustraire("0.0.0.0/0", new[] { "151.101.1.0/24", "23.43.204.0/24", "151.101.1.0/24" });
            Verifier("soustraction : deux blocs", !deux.Any(r => Contient(r, "23.43.204.53")) && !deux.Any(r => Contient(r, "151.101.1.9"))
                && deux.Sum(r => Math.Pow(2, 32 - int.Parse(r.Split('/')[1]))) == Math.Pow(2, 32) - 512);
            // IPv6 : retirer un /48 de ::/0 laisse 48 blocs.
            List<string> v6 = SitesSansVpn.Soustraire("::/0", new[] { "2600:1407:7400::/48", "151.101.1.0/24" });
            Verifier("soustraction : IPv6", v6.Count == 48 && !v6.Any(r => Contient(r, "2600:1407:7400:c91::fe9")));
            // With nothing to remove, the input range must come back as the only entry.
            Verifier("soustraction : rien à retirer", SitesSansVpn.Soustraire("0.0.0.0/0", new string[0]).SequenceEqual(new[] { "0.0.0.0/0" }));

            // Le fichier WireGuard, tout seul : plus de coupe-circuit, le reste des routes.
            ConfigWireGuard modifie = ConfigWireGuard.Lire(Fichier()).SansReseaux(new[] { "151.101.1.0/24", "2600:1407:7400::/48" });
            Verifier("fichier sans sites : pas de coupe-circuit", !modifie.CoupeCircuit);
            Verifier("fichier sans sites : relu sans erreur", ConfigWireGuard.Lire(modifie.Ecrire()).Pairs[0].IpAutorisees.Count == 72);
            ConfigWireGuard ipv4Seul = ConfigWireGuard.Lire(Fichier("", "", "0.0.0.0/0, ::/0")).SansReseaux(new[] { "151.101.1.0/24" });
            // When only an IPv4 block is removed, the test expects ::/0 to be replaced by ::/1 and
            // 8000::/1, together with CoupeCircuit reading false.
            Verifier("fichier sans sites : IPv4 seul, IPv6 coupé en deux", !ipv4Seul.CoupeCircuit && ipv4Seul.Pairs[0].IpAutorisees.Contains("::/1") && ipv4Seul.Pairs[0].IpAutorisees.Contains("8000::/1"));
            Verifier("fichier sans sites : liste vide = inchangé", ConfigWireGuard.Lire(Fichier("", "", "0.0.0.0/0, ::/0")).SansReseaux(new string[0]).CoupeCircuit);

            // La recherche : une même adresse ne donne qu'un bloc, les adresses locales sont ignorées.
            Dictionary<string, IPAddress[]> faux = new Dictionary<string, IPAddress[]>
            {
                { "reddit.com", new[] { IPAddress.Parse("151.101.1.140"), IPAddress.Parse("151.101.65.140") } },
                { "www.reddit.com", new[] { IPAddress.Parse("151.101.1.140"), IPAddress.Parse("10.0.0.1") } }
            };
            List<string> introuvables;
            // The resolver is passed in as a delegate, so a fixed table stands in for DNS. An
            // unknown name throws SocketException, and Resoudre must list that name in
            // introuvables instead of failing.
            List<string> blocs = SitesSansVpn.Resoudre(new[] { "reddit.com", "inconnu.ca" }, n =>
            {
                IPAddress[] t;
                if (faux.TryGetValue(n, out t)) return t;
                throw new SocketException(11001);
            }, 0, out introuvables);
            // Exactly two distinct /24 blocks are expected from the table, with no duplicate.
            Verifier("recherche : blocs sans doublon", blocs.Count == 2 && blocs.Contains("151.101.1.0/24") && blocs.Contains("151.101.65.0/24"));
            Verifier("recherche : site introuvable signalé", introuvables.SequenceEqual(new[] { "inconnu.ca" }));

            // Unlike the other groups this folder name is fixed, so an existing copy is deleted
            // first; otherwise saved sites from an earlier run would break the empty-start check.
            string dossier = Path.Combine(Path.GetTempPath(), "VPNFacileTestSites");
            try
            {
                if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
                Coffre co = new Coffre(dossier, false);
                Verifier("coffre : aucun site au départ", co.Sites.Count == 0);
                // Sites are stored cleaned through NomDepuisLien, without the duplicate or the
                // invalid entry, in first-seen order.
                co.EnregistrerSites(new[] { "https://www.reddit.com/r/x", "reddit.com", "pas un site", "ebay.ca" });
                Verifier("coffre : sites gardés et nettoyés", co.Sites.SequenceEqual(new[] { "reddit.com", "ebay.ca" }));

                co.Enregistrer(ConfigWireGuard.Lire(Fichier()), true);
                co.Exclure(new[] { "151.101.1.0/24" });
                ConfigWireGuard leTunnel = ConfigWireGuard.Lire(File.ReadAllText(co.Chemin));
                // Exclure rewrites only the file at Chemin. Only IPv4 routes are checked against
                // the site's address, the shield DNS must stay, and the stored provider file must
                // still have its kill switch.
                Verifier("coffre : fichier WireGuard sans le site", !leTunnel.CoupeCircuit && !leTunnel.Pairs[0].IpAutorisees.Any(r => !r.Contains(":") && Contient(r, "151.101.1.140")));
                Verifier("coffre : bouclier gardé", leTunnel.Dns.SequenceEqual(ConfigWireGuard.DnsBouclier));
                Verifier("coffre : source intacte", co.Charger().CoupeCircuit);

                co.Enregistrer(co.Charger(), true);
                // Saving the provider file again writes the full route set back to Chemin, with
                // the kill switch on.
                Verifier("coffre : retour au fichier complet", ConfigWireGuard.Lire(File.ReadAllText(co.Chemin)).CoupeCircuit);
            }
            finally
            {
                // Only IOException is caught here, so another cleanup error ends the run.
                try { Directory.Delete(dossier, true); } catch (IOException) { }
            }
        }

        /// <summary>L'adresse est-elle dans le bloc ?</summary>
        private static bool Contient(string cidr, string adresse)
        {
            string[] morceaux = cidr.Split('/');
            byte[] reseau = IPAddress.Parse(morceaux[0]).GetAddressBytes();
            byte[] adr = IPAddress.Parse(adresse).GetAddressBytes();
            // An IPv4 and an IPv6 address have different byte lengths, so mixing the two families
            // always returns false.
            if (reseau.Length != adr.Length) return false;
            int mask = int.Parse(morceaux[1]);
            for (int i = 0; i < mask; i++)
                if (((reseau[i / 8] >> (7 - i % 8)) & 1) != ((adr[i / 8] >> (7 - i % 8)) & 1)) return false;
            return true;
        }

        /// <summary>
        /// La clé privée et le fichier WireGuard ne doivent être lisibles que
        /// par Windows et les administrateurs, comme les Wi-Fi enregistrés.
        /// </summary>
        private static void TesterDroits()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "VPNFacileTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                // Both the protected flag and the rule list must be read back from the folder's
                // access list, not from the Coffre call's result.
                Coffre.ReserverAuxAdministrateurs(dossier);

                DirectorySecurity s = Directory.GetAccessControl(dossier);
                // Asks for explicit and inherited rules as security identifiers, so each rule can
                // be compared with the well-known SIDs below.
                List<FileSystemAccessRule> regles = s.GetAccessRules(true, true, typeof(SecurityIdentifier))
                    .Cast<FileSystemAccessRule>().ToList();
                SecurityIdentifier systeme = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                // Inheritance must be off, so rules from the temp folder's parent cannot add more
                // readers.
                Verifier("clé privée : héritage coupé", s.AreAccessRulesProtected);
                // Exactly two rules, one for LocalSystem and one for the built-in Administrators
                // group.
                Verifier("clé privée : seuls Windows et les administrateurs",
                    regles.Count == 2 && regles.All(r => r.IdentityReference.Equals(systeme) || r.IdentityReference.Equals(admins)));
            }
            catch (UnauthorizedAccessException)
            {
                // Logged as a failure, not rethrown, so the later groups still run.
                Verifier("clé privée : droits modifiables", false);
            }
            finally
            {
                // Le dossier est créé par le compte de l'utilisateur : il ne peut pas être effacé après
                // avoir retiré les droits. On les lui rend, puis on efface.
                try
                {
                    SecurityIdentifier moi = WindowsIdentity.GetCurrent().User;
                    DirectorySecurity libre = new DirectorySecurity();
                    libre.AddAccessRule(new FileSystemAccessRule(moi, FileSystemRights.FullControl, AccessControlType.Allow));
                    // A new access list with full control for the current user replaces the
                    // restricted one before deletion. Any error is ignored, and the folder may
                    // then remain in the temp directory.
                    Directory.SetAccessControl(dossier, libre);
                    Directory.Delete(dossier, true);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Base64 of a 32-byte array, used both as private and public key wherever the fixtures
        /// need a well-formed key.
        /// </summary>
        private static readonly string Cle = Convert.ToBase64String(new byte[32]);
        /// <summary>
        /// Static initializers run before Lancer's first call, so the buffer exists before any
        /// check logs to it.
        /// </summary>
        private static readonly StringBuilder Journal = new StringBuilder();

        /// <summary>
        /// Appends one aligned line per check and counts failures. It never throws, so one failed
        /// check does not stop the others.
        /// </summary>
        private static void Verifier(string nom, bool ok)
        {
            Journal.AppendLine((ok ? "OK    " : "ECHEC ") + nom);
            if (!ok) echecs++;
        }

        /// <summary>
        /// A rejection counts only when ConfigInvalide is thrown. A successful parse is a failure,
        /// and any other exception escapes to the caller.
        /// </summary>
        private static void Refuse(string nom, string texte)
        {
            try { ConfigWireGuard.Lire(texte); Verifier("refuse : " + nom, false); }
            catch (ConfigInvalide) { Verifier("refuse : " + nom, true); }
        }

        /// <summary>
        /// Builds a minimal valid file with \n line endings. interfaceEnPlus goes at the end of the
        /// Interface section, pairEnPlus after Endpoint, and routes replaces the AllowedIPs value;
        /// e.g. Fichier("Jc = 4\n") adds one unknown Interface key.
        /// </summary>
        private static string Fichier(string interfaceEnPlus = "", string pairEnPlus = "",
                                      string routes = "0.0.0.0/0, ::/0")
        {
            return "[Interface]\nPrivateKey = " + Cle + "\nAddress = 10.2.0.2/32\nDNS = 10.2.0.1\n" + interfaceEnPlus +
                   "\n[Peer]\nPublicKey = " + Cle + "\nAllowedIPs = " + routes +
                   "\nEndpoint = 203.0.113.10:51820\n" + pairEnPlus;
        }
    }

    /// <summary>Fichier WireGuard refusé.</summary>
    public sealed class ConfigInvalide : Exception
    {
        /// <summary>
        /// Carries only a message. Refuse and the shared-server checks catch this exact type to
        /// count a rejection as a pass.
        /// </summary>
        public ConfigInvalide(string message) : base(message) { }
    }
}
