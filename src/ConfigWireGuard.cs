/*
 * Parses the text of a WireGuard configuration file into objects, checks it strictly, and writes
 * it back in a normalized form. Lire reads the text line by line and hands each key to
 * LireInterface or LirePair, which validate values through the Verifier helpers and reject any
 * unknown section or key. After the loop, Lire checks that the required settings are present.
 * Ecrire writes the text again, and the methods that return a modified configuration start from
 * Lire(Ecrire()) so that the original object is left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VPNFacile
{
    // Le ou les serveurs auxquels on se connecte.
    public sealed class Pair
    {
        public string ClePublique;
        /// <summary>
        /// Optional; stays null when the file has no PresharedKey, and Ecrire then omits the line.
        /// </summary>
        public string ClePartagee;
        /// <summary>
        /// Each entry has already been normalized by VerifierCidr to the form ip/mask.
        /// </summary>
        public readonly List<string> IpAutorisees = new List<string>();
        public string PointAcces;                                  // ip:port, c'est le serveur VPN
        /// <summary>
        /// Zero means no keepalive, either because the key was absent or because it was set to
        /// "off"; Ecrire omits it in that case.
        /// </summary>
        public int Keepalive;
    }

    // Lecture et écriture du format qu'utilisent toutes les offres VPN :
    // le fichier WireGuard, celui qu'on télécharge et qu'on importe dans un client.
    public sealed class ConfigWireGuard
    {
        // L'interface : ce PC, dans le VPN.
        public string ClePrivee;
        /// <summary>
        /// Filled by VerifierCidr, so every entry carries an explicit mask, which AdressesTunnel
        /// relies on when it splits at the slash.
        /// </summary>
        public readonly List<string> Adresses = new List<string>();   // 10.64.0.2/32
        public readonly List<string> Dns = new List<string>();        // le DNS que le fichier demande d'utiliser
        /// <summary>
        /// Zero when the file gives no MTU; Ecrire then writes no MTU line.
        /// </summary>
        public int Mtu;
        public int PortEcoute;

        /// <summary>
        /// Lire guarantees at least one entry, and each one has PublicKey, Endpoint and AllowedIPs.
        /// </summary>
        public readonly List<Pair> Pairs = new List<Pair>();

        // DNS fiables et anti-publicité, utilisés quand le bouclier DNS est activé.
        public static readonly string[] DnsBouclier = { "94.140.14.14", "94.140.15.15" };

        /// <summary>
        /// Throws ConfigInvalide on the first problem it finds, so a returned object is always
        /// complete and fully validated.
        /// </summary>
        public static ConfigWireGuard Lire(string texte)
        {
            if (string.IsNullOrWhiteSpace(texte))
                throw new ConfigInvalide("Le fichier est vide.");
            // The 200000-character limit rejects large input before any parsing starts.
            if (texte.Length > 200000)
                throw new ConfigInvalide("Le fichier est trop gros pour être un fichier WireGuard.");

            var cfg = new ConfigWireGuard();
            // Holds the lowercased header of the current section; it stays null until the first
            // header, so a key line before any header is rejected.
            string section = null;
            bool vueInterface = false;
            // Points to the Pair that receives the [Peer] keys; each [Peer] header creates a new
            // Pair, so several servers are allowed.
            Pair peer = null;
            int ligneNum = 0;

            foreach (var brut in texte.Split('\n'))
            {
                ligneNum++;
                // Splitting on '\n' alone leaves the '\r' of Windows line endings, which Trim
                // removes; a byte order mark at the start of the file is removed as well.
                var ligne = brut.Trim().Trim('\uFEFF');
                int diese = ligne.IndexOf('#');
                // Everything after '#' is dropped, including text after a setting on the same
                // line, for example "MTU = 1420 # note" becomes "MTU = 1420".
                if (diese >= 0) ligne = ligne.Substring(0, diese).Trim();
                if (ligne.Length == 0) continue;

                if (ligne.StartsWith("["))
                {
                    // Headers are matched without regard to case, so "[INTERFACE]" and "[Peer]"
                    // are both accepted.
                    section = ligne.ToLowerInvariant();
                    if (section == "[interface]")
                    {
                        if (vueInterface) throw new ConfigInvalide("Le fichier contient deux sections [Interface].");
                        vueInterface = true;
                        // Setting peer to null prevents later keys from going to a peer section
                        // read earlier; since section is "[interface]" at this point, those keys
                        // go to LireInterface.
                        peer = null;
                    }
                    else if (section == "[peer]")
                    {
                        peer = new Pair();
                        cfg.Pairs.Add(peer);
                    }
                    else
                        throw new ConfigInvalide("Section inconnue à la ligne " + ligneNum + " : " + ligne);
                    continue;
                }

                int egal = ligne.IndexOf('=');
                // egal == 0 means the line starts with '=', which leaves no key.
                if (egal <= 0 || section == null)
                    throw new ConfigInvalide("Ligne " + ligneNum + " illisible.");
                string cle = ligne.Substring(0, egal).Trim().ToLowerInvariant();
                // Only the first '=' splits the line, so the '=' padding at the end of a base64
                // key stays in the value.
                string valeur = ligne.Substring(egal + 1).Trim();

                if (section == "[interface]")
                    cfg.LireInterface(cle, valeur, ligneNum);
                else
                    LirePair(peer, cle, valeur, ligneNum);
            }

            if (!vueInterface)
                throw new ConfigInvalide("Il manque la section [Interface] : ce n'est pas un fichier WireGuard.");
            // Checks for required settings run only after the whole file has been read, because
            // keys may appear in any order within a section.
            if (cfg.ClePrivee == null)
                throw new ConfigInvalide("Il manque la clé privée (PrivateKey).");
            if (cfg.Adresses.Count == 0)
                throw new ConfigInvalide("Il manque l'adresse (Address).");
            if (cfg.Pairs.Count == 0)
                throw new ConfigInvalide("Il manque le serveur (section [Peer]).");
            foreach (var p in cfg.Pairs)
            {
                if (p.ClePublique == null)
                    throw new ConfigInvalide("Il manque la clé publique du serveur (PublicKey).");
                if (p.PointAcces == null)
                    throw new ConfigInvalide("Il manque l'adresse du serveur (Endpoint).");
                if (p.IpAutorisees.Count == 0)
                    throw new ConfigInvalide("Il manque AllowedIPs.");
            }
            return cfg;
        }

        void LireInterface(string cle, string valeur, int numero)
        {
            switch (cle)
            {
                case "privatekey":
                    // If the key appears more than once, the last value wins, while Address, DNS
                    // and AllowedIPs add up across repeated lines.
                    ClePrivee = VerifierCle(valeur, "PrivateKey");
                    break;
                case "address":
                    foreach (var a in Liste(valeur))
                        Adresses.Add(VerifierCidr(a, numero));
                    break;
                case "dns":
                    foreach (var d in Liste(valeur))
                    {
                        IPAddress ip;
                        // A DNS entry is accepted either as an IP address or as a host name made
                        // only of letters, digits, dots and hyphens.
                        if (!IPAddress.TryParse(d, out ip) &&
                            !Regex.IsMatch(d, @"^[A-Za-z0-9.-]{1,253}$"))
                            throw new ConfigInvalide("DNS invalide à la ligne " + numero + ".");
                        Dns.Add(d);
                    }
                    break;
                case "mtu":
                    // 576 is the lower bound accepted here; a value such as 500 throws.
                    Mtu = VerifierNombre(valeur, 576, 65535, "MTU");
                    break;
                case "listenport":
                    PortEcoute = VerifierNombre(valeur, 0, 65535, "ListenPort");
                    break;
                case "preup": case "postup": case "predown": case "postdown":
                    // Un fichier ne doit pas pouvoir lancer des commandes sur le PC : on refuse le fichier.
                    throw new ConfigInvalide("Ce fichier veut lancer des commandes sur ton PC (" + cle + ", ligne " + numero + "). Refusé par sécurité.");
                default:
                    throw new ConfigInvalide("Réglage inconnu à la ligne " + numero + " : " + cle);
            }
        }

        static void LirePair(Pair p, string cle, string valeur, int numero)
        {
            switch (cle)
            {
                case "publickey":
                    p.ClePublique = VerifierCle(valeur, "PublicKey");
                    break;
                case "presharedkey":
                    p.ClePartagee = VerifierCle(valeur, "PresharedKey");
                    break;
                case "allowedips":
                    foreach (var a in Liste(valeur))
                        p.IpAutorisees.Add(VerifierCidr(a, numero));
                    break;
                case "endpoint":
                    p.PointAcces = VerifierPointAcces(valeur, numero);
                    break;
                case "persistentkeepalive":
                    // "off" is accepted in any case and stored as 0, the same value as an absent
                    // keepalive.
                    p.Keepalive = valeur.Equals("off", StringComparison.OrdinalIgnoreCase)
                        ? 0 : VerifierNombre(valeur, 0, 65535, "PersistentKeepalive");
                    break;
                default:
                    throw new ConfigInvalide("Réglage inconnu à la ligne " + numero + " : " + cle);
            }
        }

        static IEnumerable<string> Liste(string valeur)
        {
            // Empty items are skipped, so "a, ,b" or a trailing comma yields only "a" and "b".
            return valeur.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        // La clé WireGuard : 32 octets en base64, c'est la seule forme acceptée.
        static string VerifierCle(string valeur, string nom)
        {
            try
            {
                // A 32-byte key is 44 base64 characters with one '=' of padding; text that is not
                // base64 falls through to the same error as a key of the wrong length.
                if (Convert.FromBase64String(valeur).Length == 32) return valeur;
            }
            catch (FormatException) { }
            throw new ConfigInvalide("La clé " + nom + " n'est pas valide.");
        }

        static int VerifierNombre(string valeur, int min, int max, string nom)
        {
            int n;
            if (!int.TryParse(valeur, out n) || n < min || n > max)
                throw new ConfigInvalide("Valeur invalide pour " + nom + ".");
            return n;
        }

        // 10.64.0.0/24 : IP/masque ; sans masque, c'est une seule adresse.
        static string VerifierCidr(string valeur, int numero)
        {
            var morceaux = valeur.Split('/');
            IPAddress ip;
            // More than one slash, or an address that does not parse, is rejected.
            if (morceaux.Length > 2 || !IPAddress.TryParse(morceaux[0], out ip))
                throw new ConfigInvalide("Adresse invalide à la ligne " + numero + " : " + valeur);
            int maxMasque = ip.AddressFamily ==
                System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
            int masque = maxMasque;
            if (morceaux.Length == 2 &&
                (!int.TryParse(morceaux[1], out masque) || masque < 0 || masque > maxMasque))
                throw new ConfigInvalide("Masque invalide à la ligne " + numero + " : " + valeur);
            // The address is written back from the parsed IPAddress, so the returned text is
            // normalized rather than copied from the input.
            return ip + "/" + masque;
        }

        // vpn.example.com:51820, ou l'adresse d'un serveur directement
        static string VerifierPointAcces(string valeur, int numero)
        {
            // The host is either an IPv6 address in brackets, such as "[fd00::1]:51820", or a name
            // or IPv4 address; the port has one to five digits and is range-checked below.
            var m = Regex.Match(valeur, @"^(\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.-]{1,253}):(\d{1,5})$");
            int port;
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out port) || port < 1 || port > 65535)
                throw new ConfigInvalide("Adresse du serveur invalide à la ligne " + numero + " : " + valeur);
            // The original text is returned unchanged once it has passed the check.
            return valeur;
        }

        // Écrit le fichier de nouveau, proprement.
        public string Ecrire()
        {
            var s = new StringBuilder();
            // Lines end in "\r\n"; Lire accepts this format, which lets Lire(Ecrire()) work as a
            // copy.
            s.Append("[Interface]\r\n");
            s.Append("PrivateKey = ").Append(ClePrivee).Append("\r\n");
            s.Append("Address = ").Append(string.Join(", ", Adresses)).Append("\r\n");
            if (Dns.Count > 0)
                s.Append("DNS = ").Append(string.Join(", ", Dns)).Append("\r\n");
            if (Mtu > 0) s.Append("MTU = ").Append(Mtu).Append("\r\n");
            if (PortEcoute > 0) s.Append("ListenPort = ").Append(PortEcoute).Append("\r\n");
            foreach (var p in Pairs)
            {
                s.Append("\r\n[Peer]\r\n");
                s.Append("PublicKey = ").Append(p.ClePublique).Append("\r\n");
                if (p.ClePartagee != null)
                    s.Append("PresharedKey = ").Append(p.ClePartagee).Append("\r\n");
                s.Append("AllowedIPs = ").Append(string.Join(", ", p.IpAutorisees)).Append("\r\n");
                s.Append("Endpoint = ").Append(p.PointAcces).Append("\r\n");
                if (p.Keepalive > 0)
                    s.Append("PersistentKeepalive = ").Append(p.Keepalive).Append("\r\n");
            }
            return s.ToString();
        }

        // AllowedIPs contient une route par défaut : tout le trafic passe dans le VPN.
        // C'est ce qui sert de coupe-circuit.
        public bool CoupeCircuit
        {
            get { return Pairs.Count == 1 && Pairs[0].IpAutorisees.Any(x => x.EndsWith("/0")); }
        }

        // L'adresse du serveur VPN (celle du premier serveur).
        public string NomServeur
        {
            // Safe on any object returned by Lire, which requires at least one peer.
            get { return Pairs[0].PointAcces; }
        }

        public ConfigWireGuard AvecBouclier()
        {
            // The write-then-read round trip builds new lists, so clearing Dns on the copy leaves
            // this object unchanged.
            var c = Lire(Ecrire());              // copie indépendante
            c.Dns.Clear();
            c.Dns.AddRange(DnsBouclier);
            return c;
        }

        // Retire des réseaux de la route par défaut, pour qu'ils soient joints
        // directement plutôt qu'à travers le tunnel.
        public ConfigWireGuard SansReseaux(ICollection<string> exclus)
        {
            var c = Lire(Ecrire());
            // With several servers or nothing to exclude, the copy is returned without changes.
            if (c.Pairs.Count != 1 || exclus.Count == 0) return c;

            var p = c.Pairs[0];
            var resultat = new List<string>();
            foreach (var a in p.IpAutorisees)
            {
                // Routes that are not default routes are kept as they are.
                if (!a.EndsWith("/0")) { resultat.Add(a); continue; }
                // Si rien n'a été retiré, on remplace quand même la route par défaut
                // par ses deux moitiés : 0.0.0.0/0 -> 0.0.0.0/1 + 128.0.0.0/1.
                var morceaux = SitesSansVpn.Soustraire(a, exclus);
                // An IPv6 default route is recognized by its colon, so "::/0" becomes "::/1" and
                // "8000::/1".
                if (morceaux.Count == 1 && morceaux[0] == a)
                    morceaux = a.Contains(":")
                        ? new List<string> { "::/1", "8000::/1" }
                        : new List<string> { "0.0.0.0/1", "128.0.0.0/1" };
                resultat.AddRange(morceaux);
            }
            p.IpAutorisees.Clear();
            // Distinct removes pieces that appear more than once in the collected list, keeping
            // their order.
            p.IpAutorisees.AddRange(resultat.Distinct());
            return c;
        }

        public List<IPAddress> AdressesTunnel()
        {
            // Parse does not fail here, because every entry in Adresses was checked by
            // VerifierCidr.
            return Adresses.Select(a => IPAddress.Parse(a.Split('/')[0])).ToList();
        }

        // Ce qu'il faut dire à l'utilisateur avant qu'il active le VPN.
        public List<string> Avertissements()
        {
            var a = new List<string>();
            // At most one warning is returned; the DNS warning applies only when the kill switch
            // is active, since the two conditions are checked in an else-if chain.
            if (!CoupeCircuit)
                a.Add("Ce fichier n'envoie pas tout ton trafic dans le VPN, ou il a plusieurs serveurs : " +
                      "le coupe-circuit ne sera pas actif et une partie de ta connexion restera visible.");
            else if (Dns.Count == 0)
                a.Add("Ce fichier n'indique aucun DNS : le coupe-circuit bloquera les DNS de ta box, et les sites web risquent de ne plus s'ouvrir.");
            return a;
        }
    }
}
