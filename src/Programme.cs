/*
 * Chooses one of four start-up paths from the arguments: self-test, config-file check,
 * demonstration, or the normal elevated run, which registers the vpnfacile: link scheme and opens
 * the main window. The window receives its collaborators as delegates: a lookup of the public
 * address, the connection radar, and a request for a config from the shared server. Radar reads
 * the system TCP tables and sorts each connection as protected, uncovered or local against the
 * tunnel's addresses. Serveur writes and runs a batch script that installs a server over scp/ssh
 * and fetches its client file, while ServeurPartage builds a config from a JSON reply. Every
 * config text ends in ConfigWireGuard.Lire, so its rules apply on every path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VPNFacile
{
    internal static class Programme
    {
        /// <summary>
        /// Matched by DemandeServeurCynovia, and passed again as the only argument when the app
        /// relaunches itself elevated.
        /// </summary>
        public const string LienServeurCynovia = "vpnfacile://serveur-cynovia";

        /// <summary>
        /// Called before any window exists, so that Windows does not bitmap-scale the forms on
        /// high-DPI screens.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        public static bool DemandeServeurCynovia(string[] args)
        {
            return args.Any(a => a != null && a.Trim().TrimEnd('/').Equals(LienServeurCynovia, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registers the link scheme for the current user only; any failure is swallowed so
        /// start-up goes on without it. Runs on every elevated start and overwrites the same values
        /// each time.
        /// </summary>
        private static void InscrireLien()
        {
            try
            {
                // HKCU, non HKCR : pas de droit administrateur nécessaire.
                using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vpnfacile"))
                {
                    cle.SetValue("", "URL:VPN Facile");
                    // The empty "URL Protocol" value is what makes the Windows shell treat this
                    // key as a link scheme; the default value above is only its display name.
                    cle.SetValue("URL Protocol", "");
                    using (RegistryKey icone = cle.CreateSubKey("DefaultIcon"))
                    {
                        // ",0" picks the first icon resource of the executable.
                        icone.SetValue("", "\"" + Application.ExecutablePath + "\",0");
                    }
                    using (RegistryKey commande = cle.CreateSubKey(@"shell\open\command"))
                    {
                        // %1 receives the full link, which Main then checks with
                        // DemandeServeurCynovia.
                        commande.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Set before any web request is created; it replaces the allowed protocol set for
            // every HttpWebRequest in the process rather than adding to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Both test modes run before the DPI and visual-style setup, and they need exactly two
            // arguments; the return value becomes the process exit code.
            if (args.Length == 2 && args[0] == "--autotest")
            {
                return Autotest.Lancer(args[1]);
            }

            // Mode test : vérifie un fichier sans rien enregistrer.
            if (args.Length == 2 && args[0] == "--verifier-conf")
            {
                return VerifierFichier(args[1]);
            }

            // These three calls must come before any form is created;
            // SetCompatibleTextRenderingDefault throws once a window exists.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Démonstration sans WireGuard, sans droit administrateur et sans réseau :
            // un radar et un moteur fictifs sont branchés sur la vraie fenêtre.
            if (args.Contains("--demo"))
            {
                // Checked before the administrator test, so the demonstration never asks for
                // elevation. "--demo" may appear anywhere in the arguments.
                return LancerDemo(args);
            }

            WindowsPrincipal utilisateur = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Read before the elevation branch so that Relancer can forward it.
            bool serveurCynovia = DemandeServeurCynovia(args);
            if (!utilisateur.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Not an administrator: the app relaunches itself elevated and passes the Cynovia
                // link along, so that request survives the restart. If the elevation prompt is
                // refused, a Win32Exception is thrown and the exit code is 1.
                return Relancer(serveurCynovia);
            }

            InscrireLien();

            MoteurWireGuard moteur = new MoteurWireGuard();
            // The address lookup ignores its argument, and the radar delegate receives the
            // tunnel's addresses from the window. The share request is bound to the same engine
            // that runs the tunnel.
            Fenetre fenetre = new Fenetre(moteur, Coffre.Normal(), r => AdresseVisible.Trouver(), Radar.Lire, () => ServeurPartage.Demander(moteur));
            if (serveurCynovia)
            {
                // Must be asked before Application.Run so that the window handles it at start-up.
                fenetre.DemanderPlaceAuDemarrage();
            }
            // Blocks until the window closes; the exit code is then always 0.
            Application.Run(fenetre);
            return 0;
        }

        /// <summary>
        /// Starts a new copy through the shell's "runas" verb, which shows the elevation prompt,
        /// and this process exits right after. Only the server link is carried over; any other
        /// argument is dropped.
        /// </summary>
        private static int Relancer(bool serveurCynovia)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, serveurCynovia ? LienServeurCynovia : "");
                info.UseShellExecute = true;
                info.Verb = "runas";
                Process.Start(info);
                return 0;
            }
            catch (Win32Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Exit code 0 if the file parses, or 1 with the parser's message on stderr. Only
        /// ConfigInvalide is caught, so a missing or unreadable file throws out of Main.
        /// </summary>
        private static int VerifierFichier(string chemin)
        {
            try
            {
                ConfigWireGuard.Lire(File.ReadAllText(chemin));
                return 0;
            }
            catch (ConfigInvalide e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static int LancerDemo(string[] args)
        {
            string dossier = Path.Combine(Path.GetTempPath(), "VPNFacileDemo");
            // Each demonstration starts from an empty folder. A delete that fails with IOException
            // is ignored, and older files then stay in place.
            try { if (Directory.Exists(dossier)) { Directory.Delete(dossier, true); } } catch (IOException) { }
            Coffre coffre = new Coffre(dossier, false);

            // One fixed key text is used for both keys of the sample file and as the server key in
            // the fake share reply below.
            string cle = Convert.ToBase64String(new byte[32]);
            // With "--sans-fichier" the vault stays empty, so the window opens as if nothing had
            // been imported yet.
            if (!args.Contains("--sans-fichier"))
            {
                // The sample goes through the same parser as a real file before it is stored.
                coffre.Enregistrer(ConfigWireGuard.Lire("[Interface]\nPrivateKey = " + cle + "\nAddress = 10.66.66.2/32\nDNS = 9.9.9.9\n[Peer]\nPublicKey = " + cle + "\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 203.0.113.10:51820\n"), true);
            }

            MoteurDemo moteur = new MoteurDemo();
            // The visible address is fixed. The fake radar reports the VPN as active whenever the
            // window passes a non-empty list of tunnel addresses. The share delegate waits half a
            // second to mimic the network before it builds a reply locally.
            Fenetre fenetre = new Fenetre(
                moteur,
                coffre,
                etat => "203.0.113.10",
                ips => Radar.Demo(ips.Count > 0),
                delegate
                {
                    Thread.Sleep(500);
                    string[] c = moteur.GenererCles();
                    // Passing null as the expected key skips the server-key check in Fabriquer,
                    // since the fake reply does not carry the real key.
                    return ServeurPartage.Fabriquer(c[0], "{\"adresses\":[\"10.66.128.1/32\",\"fd42:42:42::8001/128\"],\"cleServeur\":\"" + cle + "\",\"pointAcces\":\"203.0.113.10:51820\",\"dns\":[\"9.9.9.9\",\"149.112.112.112\"]}", null);
                });
            fenetre.Text = "VPN Facile (démonstration)";
            // "--parcours" and "--radar" each take the following argument; if the flag is the last
            // argument, it is ignored. For example, "--demo --parcours x" calls
            // LancerParcours("x").
            int parcoursAt = Array.IndexOf(args, "--parcours");
            if (parcoursAt >= 0 && parcoursAt + 1 < args.Length)
            {
                fenetre.LancerParcours(args[parcoursAt + 1]);
            }
            if (DemandeServeurCynovia(args))
            {
                fenetre.DemanderPlaceAuDemarrage();
            }
            int radarAt = Array.IndexOf(args, "--radar");
            if (radarAt >= 0 && radarAt + 1 < args.Length)
            {
                fenetre.CapturerRadar(args[radarAt + 1]);
            }
            Application.Run(fenetre);
            return 0;
        }
    }

    // Dans cet ordre : la liste du radar est triée ainsi.
    public enum Statut
    {
        Protege,
        Decouvert,
        Local
    }

    /// <summary>
    /// One TCP connection row. Port holds the remote port. Programme and Statut are filled in by
    /// Lire after the row is read, or set directly by Demo, where Pid stays 0.
    /// </summary>
    public sealed class Connexion
    {
        public int Pid;
        public string Programme;
        public IPAddress Locale;
        public IPAddress Distante;
        public int Port;
        public Statut Statut;
    }

    /// <summary>
    /// Builds the connection list shown by the window, from the system's TCP tables or from fixed
    /// sample data.
    /// </summary>
    public static class Radar
    {
        /// <summary>
        /// Values of the Windows API: address families IPv4 and IPv6, the table class that includes
        /// owning process ids, and the listening state.
        /// </summary>
        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const int ETAT_ECOUTE = 2;

        /// <summary>
        /// Process names by pid, kept for the life of the process with no removal, so a reused pid
        /// keeps the first name seen for it.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> NomsProgrammes = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
        /// <summary>
        /// Host names by address text. The address itself is stored until a lookup succeeds, and a
        /// failed lookup leaves it there for good.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> NomsServeurs = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int taille, bool trier, int famille, int classe, uint reserve);

        // Seules les connexions partant vers autre chose que le PC ou le réseau local
        // comptent comme découvertes.
        public static Statut Classer(IPAddress locale, IPAddress distante, ICollection<IPAddress> tunnel)
        {
            if (IPAddress.IsLoopback(locale) || IPAddress.IsLoopback(distante))
            {
                return Statut.Local;
            }
            if (tunnel.Contains(locale))
            {
                return Statut.Protege;
            }
            if (EstPrivee(distante))
            {
                return Statut.Local;
            }
            return Statut.Decouvert;
        }

        public static bool EstPrivee(IPAddress ip)
        {
            // Une adresse IPv4 enveloppée en IPv6 (::ffff:192.168.1.1) est ramenée à
            // l'adresse simple avant d'être classée.
            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }
            byte[] o = ip.GetAddressBytes();
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                // Ranges: 10/8, 172.16/12, 192.168/16, 169.254/16 (link-local) and 100.64/10 (the
                // shared carrier range).
                return o[0] == 10
                    || (o[0] == 172 && o[1] >= 16 && o[1] <= 31)
                    || (o[0] == 192 && o[1] == 168)
                    || (o[0] == 169 && o[1] == 254)
                    || (o[0] == 100 && o[1] >= 64 && o[1] <= 127);
            }
            // Masking the first byte with 0xFE covers fc00::/7; fd42:: gives 0xFD & 0xFE = 0xFC,
            // so it counts as private.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (o[0] & 0xFE) == 0xFC;
        }

        public static List<Connexion> Lire(ICollection<IPAddress> tunnel)
        {
            List<Connexion> liste = new List<Connexion>();
            // 24 and 56 are the sizes in bytes of one IPv4 row and one IPv6 row in the owner-pid
            // table layout.
            LireTable(AF_INET, 24, liste);
            LireTable(AF_INET6, 56, liste);
            foreach (Connexion c in liste)
            {
                c.Programme = NomProgramme(c.Pid);
                c.Statut = Classer(c.Locale, c.Distante, tunnel);
            }
            return liste;
        }

        /// <summary>
        /// The first call passes no buffer and only learns the size the table needs. Each attempt
        /// adds 4096 bytes of margin, because the table can grow between calls. A failed call
        /// writes the new size needed back into taille and the loop tries again. After three
        /// failures this family adds nothing to the list.
        /// </summary>
        private static void LireTable(int famille, int tailleLigne, List<Connexion> liste)
        {
            int taille = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref taille, false, famille, TCP_TABLE_OWNER_PID_ALL, 0);
            for (int essai = 0; essai < 3; essai++)
            {
                taille += 4096;
                IntPtr tampon = Marshal.AllocHGlobal(taille);
                try
                {
                    // continue still runs the finally block, so the buffer is freed on every
                    // attempt.
                    if (GetExtendedTcpTable(tampon, ref taille, false, famille, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                    {
                        continue;
                    }
                    // The table starts with a 32-bit row count, and the rows follow at offset 4.
                    int nombre = Marshal.ReadInt32(tampon);
                    for (int i = 0; i < nombre; i++)
                    {
                        IntPtr ligne = tampon + 4 + i * tailleLigne;
                        Connexion c = famille == AF_INET ? LigneV4(ligne) : LigneV6(ligne);
                        if (c != null)
                        {
                            liste.Add(c);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tampon);
                }
                break;
            }
        }

        private static Connexion LigneV4(IntPtr l)
        {
            // Row layout: state at 0, local address at 4, remote address at 12, remote port at 16
            // and pid at 20. Listening sockets and rows with no remote address are dropped.
            if (Marshal.ReadInt32(l, 0) == ETAT_ECOUTE)
            {
                return null;
            }
            // The raw value is passed unchanged, since IPAddress(long) takes the address in
            // network byte order, as the table stores it.
            IPAddress distante = new IPAddress(unchecked((uint)Marshal.ReadInt32(l, 12)));
            if (distante.Equals(IPAddress.Any))
            {
                return null;
            }
            return new Connexion
            {
                Locale = new IPAddress(unchecked((uint)Marshal.ReadInt32(l, 4))),
                Distante = distante,
                Port = Port(Marshal.ReadInt32(l, 16)),
                Pid = Marshal.ReadInt32(l, 20)
            };
        }

        private static Connexion LigneV6(IntPtr l)
        {
            // Row layout: local address at 0, remote address at 24, remote port at 44, state at 48
            // and pid at 52. The scope ids at 16 and 40 are not read.
            if (Marshal.ReadInt32(l, 48) == ETAT_ECOUTE)
            {
                return null;
            }
            IPAddress distante = new IPAddress(Octets(l, 24));
            if (distante.Equals(IPAddress.IPv6Any))
            {
                return null;
            }
            return new Connexion
            {
                Locale = new IPAddress(Octets(l, 0)),
                Distante = distante,
                Port = Port(Marshal.ReadInt32(l, 44)),
                Pid = Marshal.ReadInt32(l, 52)
            };
        }

        private static byte[] Octets(IntPtr l, int decalage)
        {
            byte[] octets = new byte[16];
            Marshal.Copy(l + decalage, octets, 0, 16);
            return octets;
        }

        // Le port occupe les 16 bits du bas en ordre réseau (big-endian) : on inverse
        // les deux octets.
        private static int Port(int brut)
        {
            // For example, a raw value of 0xBB01 gives 0x01BB, which is 443.
            return ((brut & 0xFF) << 8) | ((brut >> 8) & 0xFF);
        }

        private static string NomProgramme(int pid)
        {
            // Pids 0 and 4 are the idle process and the kernel's System process, which have no
            // ordinary process to query.
            if (pid == 0 || pid == 4)
            {
                return "Windows";
            }
            // A process that has already exited falls back to "Programme 1234", and that text is
            // cached like a real name.
            return NomsProgrammes.GetOrAdd(pid, delegate(int p)
            {
                try
                {
                    using (Process processus = Process.GetProcessById(p))
                    {
                        return processus.ProcessName;
                    }
                }
                catch (Exception)
                {
                    return "Programme " + p;
                }
            });
        }

        // Jamais bloquant : l'adresse est rendue telle quelle tant que le nom n'est pas connu.
        public static string NomServeur(IPAddress ip)
        {
            string cle = ip.ToString();
            string connu;
            if (NomsServeurs.TryGetValue(cle, out connu))
            {
                return connu;
            }
            // The placeholder is stored before the lookup starts, so later calls return at once. A
            // later call returns the host name once the background lookup has written it.
            NomsServeurs[cle] = cle;
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    NomsServeurs[cle] = Dns.GetHostEntry(ip).HostName;
                }
                catch (Exception)
                {
                }
            });
            return cle;
        }

        // Connexions fictives pour la démonstration : des connexions vers Internet et un
        // cas local.
        public static List<Connexion> Demo(bool vpnActif)
        {
            IPAddress tunnel = IPAddress.Parse("10.66.66.2");
            IPAddress box = IPAddress.Parse("192.168.1.50");
            Func<string, string, int, Connexion> f = delegate(string prog, string dist, int port)
            {
                IPAddress d = IPAddress.Parse(dist);
                // Private destinations always use the LAN address; public ones use the tunnel
                // address only while the VPN is active. With vpnActif true, every public entry is
                // Protege and the explorer entry is Local; with it false, every public entry is
                // Decouvert.
                IPAddress local = EstPrivee(d) ? box : vpnActif ? tunnel : box;
                return new Connexion { Programme = prog, Locale = local, Distante = d, Port = port, Statut = Classer(local, d, vpnActif ? new[] { tunnel } : new IPAddress[0]) };
            };
            return new List<Connexion>
            {
                f("firefox", "93.184.215.14", 443),
                f("firefox", "151.101.1.140", 443),
                f("firefox", "142.250.80.46", 443),
                f("Discord", "162.159.135.232", 443),
                f("OneDrive", "13.107.42.12", 443),
                f("Spotify", "35.186.224.25", 443),
                f("svchost", "20.190.151.9", 443),
                f("explorer", "192.168.1.10", 445)
            };
        }
    }

    public static class Serveur
    {
        public const string NomAppareil = "pc";

        /// <summary>
        /// One lowercase letter or underscore, then up to 31 lowercase letters, digits, underscores
        /// or hyphens. "deploy-1" passes and "Root" fails. Null counts as empty and fails.
        /// </summary>
        public static bool UtilisateurValide(string texte)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(texte ?? "", "^[a-z_][a-z0-9_-]{0,31}$");
        }

        // Nom ou adresse IPv4 : un "-" en tête d'une valeur serait lu comme une option
        // de ssh lui-même.
        public static bool HoteValide(string texte)
        {
            // Between 1 and 253 characters that start and end with a letter or digit, with dots
            // and hyphens allowed only inside. Colons are refused, so no port and no IPv6 literal
            // can be given.
            return System.Text.RegularExpressions.Regex.IsMatch(texte ?? "", "^[A-Za-z0-9](?:[A-Za-z0-9.-]{0,251}[A-Za-z0-9])?$");
        }

        public static bool CheminSur(string texte)
        {
            // Refuses characters that cmd gives a meaning to inside a batch line (quotes, variable
            // expansion, escapes, redirection, pipes and delayed expansion), as well as line
            // breaks. Null or empty also fails.
            return !string.IsNullOrEmpty(texte) && texte.IndexOfAny(new[] { '"', '%', '^', '&', '|', '<', '>', '!', '\r', '\n' }) < 0;
        }

        // Pur, donc sans appeler ssh.
        public static string FabriquerCommandes(string utilisateur, string hote, string cle, string script, string sortie)
        {
            // All checks run before any text is built, and each failure throws ArgumentException.
            // A null key means ssh uses its default identity.
            if (!UtilisateurValide(utilisateur)) { throw new ArgumentException("Nom d'utilisateur invalide."); }
            if (!HoteValide(hote)) { throw new ArgumentException("Adresse du serveur invalide."); }
            if (!CheminSur(script) || !CheminSur(sortie) || (cle != null && !CheminSur(cle))) { throw new ArgumentException("Un chemin de fichier contient un caractère refusé."); }
            // accept-new records the host key on the first connection and refuses a different key
            // later. Every scp and ssh line shares this option block.
            string bloc = "-o StrictHostKeyChecking=accept-new" + (cle == null ? "" : " -i \"" + cle + "\"");
            string cible = utilisateur + "@" + hote;
            string racine = utilisateur == "root" ? "" : "sudo ";
            StringBuilder s = new StringBuilder();
            s.AppendLine("@echo off");
            // Switches the console to UTF-8 before anything is printed.
            s.AppendLine("chcp 65001 >nul");
            s.AppendLine("echo Envoi de l'installateur au serveur...");
            s.AppendLine("scp " + bloc + " \"" + script + "\" " + cible + ":vpn-facile.sh");
            // Each step is followed by an errorlevel test that jumps to :erreur, which pauses so
            // the message stays readable and then exits with 1.
            s.AppendLine("if errorlevel 1 goto erreur");
            // -t gives the remote command a terminal, so that sudo and the installer can prompt.
            s.AppendLine("ssh -t " + bloc + " " + cible + " \"" + racine + "bash vpn-facile.sh installer\"");
            s.AppendLine("if errorlevel 1 goto erreur");
            s.AppendLine("echo Recuperation du fichier VPN...");
            // The redirection runs in the local cmd, so the remote file's text lands in the local
            // output file.
            s.AppendLine("ssh " + bloc + " " + cible + " \"" + racine + "cat /etc/wireguard/clients/pc.conf\" > \"" + sortie + "\"");
            s.AppendLine("if errorlevel 1 goto erreur");
            s.AppendLine("exit /b 0");
            s.AppendLine(":erreur");
            s.AppendLine("echo.");
            s.AppendLine("echo L'installation n'est pas allee au bout : voir le message ci-dessus.");
            s.AppendLine("pause");
            s.AppendLine("exit /b 1");
            return s.ToString();
        }

        // Pour une clé protégée par une phrase secrète, ssh demandera cette phrase dans la
        // fenêtre-même : VPN Facile ne la lit jamais.
        public static ConfigWireGuard Installer(string utilisateur, string hote, string cle)
        {
            // A new folder per call, so the script, the batch file and the fetched config never
            // mix with those of another run.
            string dossier = Path.Combine(Path.GetTempPath(), "VPNFacile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                string script = Path.Combine(dossier, "vpn-facile.sh");
                string sortie = Path.Combine(dossier, "pc.conf");
                string lot = Path.Combine(dossier, "installer.cmd");
                // The installer script ships as a resource embedded in the executable and is
                // copied out for scp.
                using (Stream ressource = Assembly.GetExecutingAssembly().GetManifestResourceStream("vpn-facile.sh"))
                using (FileStream fichier = File.Create(script))
                {
                    ressource.CopyTo(fichier);
                }
                // UTF-8 sans signature : cmd.exe compterait un octet de trop sur chaque
                // accent à la lecture. Les accents sont retirés du texte pour la même raison.
                File.WriteAllText(lot, FabriquerCommandes(utilisateur, hote, cle, script, sortie), new UTF8Encoding(false));

                // Started through the shell, so the script gets its own console where the user
                // answers the ssh prompts; this thread waits until that console closes.
                ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c \"" + lot + "\"");
                info.UseShellExecute = true;
                using (Process processus = Process.Start(info))
                {
                    processus.WaitForExit();
                    if (processus.ExitCode != 0)
                    {
                        throw new InvalidOperationException("L'installation sur le serveur a échoué.");
                    }
                }
                // Read before the finally block deletes the folder and, with it, the fetched
                // config.
                return ConfigWireGuard.Lire(File.ReadAllText(sortie));
            }
            finally
            {
                try { Directory.Delete(dossier, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    // L'adresse que voient les sites web, donnée par un service « quelle est mon IP » en texte simple.
    public static class AdresseVisible
    {
        public static string Trouver()
        {
            // The environment variable, if set, replaces the service address. The whole body must
            // parse as an IP address, otherwise this throws FormatException; network errors
            // surface as WebException to the caller.
            HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("VPNFACILE_ADRESSE_VISIBLE") ?? "https://api.ipify.org");
            requete.Timeout = 5000;
            requete.ReadWriteTimeout = 5000;
            requete.UserAgent = "VPN-Facile";
            using (WebResponse reponse = requete.GetResponse())
            using (StreamReader lecteur = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
            {
                return IPAddress.Parse(lecteur.ReadToEnd().Trim()).ToString();
            }
        }
    }

    public static class ServeurPartage
    {
        /// <summary>
        /// Read from the environment on every use, so a change takes effect on the next request.
        /// </summary>
        public static string Adresse => Environment.GetEnvironmentVariable("VPNFACILE_SERVEUR_PARTAGE") ?? "http://203.0.113.1:8080";

        // Clé publique attendue du serveur : preuve que le poste parle bien au vrai serveur.
        public const string CleAttendue = "iGyir5HuvkZLCEHaMIpS0DA4mxum05wfbfJa+dHkAHs=";

        public static ConfigWireGuard Demander(IMoteurTunnel moteur)
        {
            // Fails before generating keys or opening any connection.
            if (!moteur.WireGuardInstalle)
            {
                throw new InvalidOperationException("Installe d'abord WireGuard.");
            }
            // A new key pair on every call: element 0 becomes the local PrivateKey line, and
            // element 1 is sent as {"cle": ...}.
            string[] cles = moteur.GenererCles();
            string corps = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "cle", cles[1] } });
            HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(Adresse + "/cle");
            requete.Method = "POST";
            requete.ContentType = "application/json";
            requete.Timeout = 15000;
            requete.ReadWriteTimeout = 15000;
            requete.UserAgent = "VPN-Facile";
            byte[] envoi = Encoding.UTF8.GetBytes(corps);
            try
            {
                using (Stream flux = requete.GetRequestStream())
                {
                    flux.Write(envoi, 0, envoi.Length);
                }
                using (WebResponse reponse = requete.GetResponse())
                using (StreamReader lecteur = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
                {
                    // A ConfigInvalide thrown by Fabriquer is not caught here and reaches the
                    // caller unchanged.
                    return Fabriquer(cles[0], lecteur.ReadToEnd(), CleAttendue);
                }
            }
            catch (WebException e)
            {
                HttpWebResponse refus = e.Response as HttpWebResponse;
                // 503 and 429 get their own messages. Any other web error, whether a timeout, a
                // name failure or another status, gets the generic message.
                if (refus != null && refus.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    throw new InvalidOperationException("Le serveur de Cynovia est complet pour le moment. Réessaie plus tard.");
                }
                // The status is compared as the number 429.
                if (refus != null && refus.StatusCode == (HttpStatusCode)429)
                {
                    throw new InvalidOperationException("Trop de demandes depuis ta connexion. Réessaie dans une heure.");
                }
                throw new InvalidOperationException("Le serveur de Cynovia ne répond pas. Vérifie ta connexion internet, ou réessaie plus tard.");
            }
        }

        public static ConfigWireGuard Fabriquer(string clePrivee, string json, string cleAttendue)
        {
            Dictionary<string, object> r;
            try
            {
                r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch (ArgumentException)
            {
                throw new ConfigInvalide("Réponse du serveur illisible.");
            }
            if (r == null)
            {
                throw new ConfigInvalide("Réponse du serveur vide.");
            }
            List<string> adresses = Liste(r, "adresses");
            List<string> dns = Liste(r, "dns");
            string cleServeur = Texte(r, "cleServeur");
            string pointAcces = Texte(r, "pointAcces");
            if (adresses.Count == 0)
            {
                throw new ConfigInvalide("Le serveur n'a pas donné d'adresse.");
            }
            // An empty or null expected key skips this check.
            if (!string.IsNullOrEmpty(cleAttendue) && cleServeur != cleAttendue)
            {
                throw new ConfigInvalide("La clé du serveur ne correspond pas à celle de Cynovia. Connexion refusée par sécurité.");
            }
            // Le point d'accès est déjà "adresse:port" : Endpoint l'attend tel quel. On
            // reconstruit une configuration WireGuard qui fait tout passer par le tunnel.
            StringBuilder f = new StringBuilder();
            f.Append("[Interface]\nPrivateKey = ").Append(clePrivee).Append('\n');
            f.Append("Address = ").Append(string.Join(", ", adresses)).Append('\n');
            if (dns.Count > 0)
            {
                f.Append("DNS = ").Append(string.Join(", ", dns)).Append('\n');
            }
            f.Append("\n[Peer]\nPublicKey = ").Append(cleServeur).Append('\n');
            f.Append("AllowedIPs = 0.0.0.0/0, ::/0\n");
            f.Append("Endpoint = ").Append(pointAcces).Append('\n');
            // Sends a keepalive every 25 seconds through the tunnel.
            f.Append("PersistentKeepalive = 25\n");
            // Parsing the built text applies the usual config rules on top of the checks above.
            return ConfigWireGuard.Lire(f.ToString());
        }

        private static string Texte(Dictionary<string, object> r, string nom)
        {
            // Line breaks, '#', '[' and ',' could add lines, comments, sections or list entries to
            // the generated file, so such values are refused. A missing, non-text or empty value
            // is refused too, and the error names the field.
            if (r.TryGetValue(nom, out object v) && v is string s && !string.IsNullOrEmpty(s) && s.IndexOfAny(new[] { '\r', '\n', '#', '[', ',' }) < 0)
            {
                return s;
            }
            throw new ConfigInvalide("Réponse du serveur invalide (" + nom + ").");
        }

        private static List<string> Liste(Dictionary<string, object> r, string nom)
        {
            List<string> liste = new List<string>();
            // Missing or null gives an empty list; the caller decides whether that is allowed.
            if (!r.TryGetValue(nom, out object valeur) || valeur == null)
            {
                return liste;
            }
            if (!(valeur is System.Collections.IEnumerable e) || valeur is string)
            {
                throw new ConfigInvalide("Réponse du serveur invalide (" + nom + ").");
            }
            foreach (object item in e)
            {
                if (!(item is string s) || string.IsNullOrEmpty(s) || s.IndexOfAny(new[] { '\r', '\n', '#', '[', ',' }) >= 0)
                {
                    throw new ConfigInvalide("Réponse du serveur invalide (" + nom + ").");
                }
                liste.Add(s);
            }
            return liste;
        }
    }
}
