/*
 * Gives the window one interface over the tunnel. `MoteurWireGuard` runs wireguard.exe to install
 * or remove the tunnel service, and wg.exe to make keys and read handshake times and byte
 * counters. `Analyse` turns that wg.exe output into an `EtatTunnel`. `MoteurDemo` fakes the same
 * readings from a start time kept under a lock. `Lire` and `Deconnecter` find the tunnel by
 * `Coffre.Tunnel`, which is also the base name of the file `Coffre.Chemin` produces for
 * `Connecter`. `InstallationWireGuard` downloads the installer, runs it and waits for it to
 * finish.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace VPNFacile
{
    // Ce que la fenêtre demande au tunnel, qu'il soit vrai (WireGuard) ou fictif (démonstration).
    public interface IMoteurTunnel
    {
        /// <summary>
        /// `MoteurWireGuard` answers true only when both wireguard.exe and wg.exe exist;
        /// `MoteurDemo` always answers true.
        /// </summary>
        bool WireGuardInstalle { get; }

        // [0] la clé privée, [1] la clé publique, en base64.
        string[] GenererCles();

        /// <summary>
        /// A snapshot of the tunnel. When no tunnel is running, both engines return a default
        /// `EtatTunnel`, whose `Connecte` is false.
        /// </summary>
        EtatTunnel Lire();

        void Connecter(string fichier);

        void Deconnecter();
    }

    /// <summary>
    /// The defaults (service off, -1, zero bytes) describe a tunnel that is absent.
    /// </summary>
    public sealed class EtatTunnel
    {
        public bool ServiceActif;
        public long SecondesDepuisEchange = -1;                     // -1 : aucun échange
        public long Recus;
        public long Envoyes;

        // WireGuard abandonne une session après 180 s sans échange.
        public bool Connecte
        {
            // Example: ServiceActif true with 179 gives true; 180, or -1 (no handshake), gives
            // false.
            get { return ServiceActif && SecondesDepuisEchange >= 0 && SecondesDepuisEchange < 180; }
        }
    }

    // Lecture de ce qu'affiche wg.exe.
    public static class Analyse
    {
        // Une ligne par serveur : clé, tabulation, heure Unix du dernier échange (0 : jamais).
        public static long SecondesDepuisEchange(string sortie, long maintenant)
        {
            // 0 stands for "none seen yet", so a peer reporting 0 (never) can never win.
            long dernier = 0;
            foreach (string ligne in sortie.Split('\n'))
            {
                // Trim drops the \r of CRLF output. Blank or malformed lines have fewer than two
                // fields and are skipped.
                string[] champs = ligne.Trim().Split('\t');
                long heure;
                if (champs.Length >= 2 && long.TryParse(champs[1], out heure) && heure > dernier)
                {
                    dernier = heure;
                }
            }
            return dernier == 0 ? -1 : maintenant - dernier;
        }

        // Une ligne par serveur : clé, reçu, envoyé.
        public static void Transfert(string sortie, out long recus, out long envoyes)
        {
            // Totals are summed over every peer. Lines with fewer than three fields, or with
            // numbers that don't parse, add nothing.
            recus = envoyes = 0;
            foreach (string ligne in sortie.Split('\n'))
            {
                string[] champs = ligne.Trim().Split('\t');
                long r, e;
                if (champs.Length >= 3 && long.TryParse(champs[1], out r) && long.TryParse(champs[2], out e))
                {
                    recus += r;
                    envoyes += e;
                }
            }
        }

        /// <summary>
        /// Below 1024 the value stays a whole number of bytes. Otherwise it is divided by 1024
        /// until it drops under 1024. The fr-FR culture gives a decimal comma whatever the
        /// machine's culture: 1536 gives 1.5, which is written "1,5 Ko".
        /// </summary>
        public static string Taille(long octets)
        {
            if (octets < 1024)
            {
                return octets + " o";
            }
            string[] unites = { "Ko", "Mo", "Go" };
            double valeur = octets / 1024.0;
            int i = 0;
            // The loop stops at Go, so larger amounts are shown as thousands of Go.
            while (valeur >= 1024 && i < unites.Length - 1)
            {
                valeur /= 1024;
                i++;
            }
            return valeur.ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")) + " " + unites[i];
        }
    }

    // Le vrai moteur : WireGuard pour Windows, qui fait tourner le tunnel comme un service.
    public sealed class MoteurWireGuard : IMoteurTunnel
    {
        static readonly string Dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
        static readonly string WireGuard = Path.Combine(Dossier, "wireguard.exe");
        static readonly string Wg = Path.Combine(Dossier, "wg.exe");

        public bool WireGuardInstalle
        {
            get { return File.Exists(WireGuard) && File.Exists(Wg); }
        }

        public void Connecter(string fichier)
        {
            // The path is quoted because it may contain spaces, as the ProgramData folder "VPN
            // Facile" does. A non-zero exit code makes `Lancer` throw.
            Lancer(WireGuard, "/installtunnelservice \"" + fichier + "\"", null);
        }

        public void Deconnecter()
        {
            // Removal is done by tunnel name, not by file.
            Lancer(WireGuard, "/uninstalltunnelservice " + Coffre.Tunnel, null);
        }

        public EtatTunnel Lire()
        {
            // Checking the service first avoids running wg.exe for a tunnel that does not exist.
            if (!ServiceActif())
            {
                return new EtatTunnel();
            }
            long recus, envoyes;
            Analyse.Transfert(Lancer(Wg, "show " + Coffre.Tunnel + " transfer", null), out recus, out envoyes);
            // Transfer and handshakes come from two separate wg.exe runs. The current time is
            // taken in Unix seconds, the unit wg.exe reports.
            return new EtatTunnel
            {
                ServiceActif = true,
                SecondesDepuisEchange = Analyse.SecondesDepuisEchange(Lancer(Wg, "show " + Coffre.Tunnel + " latest-handshakes", null), DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                Recus = recus,
                Envoyes = envoyes
            };
        }

        public string[] GenererCles()
        {
            // The trimmed private key is fed to `wg pubkey` on standard input. The order, private
            // then public, is what `IMoteurTunnel.GenererCles` promises.
            string privee = Lancer(Wg, "genkey", null).Trim();
            return new[] { privee, Lancer(Wg, "pubkey", privee).Trim() };
        }

        static bool ServiceActif()
        {
            // The service name is built from `Coffre.Tunnel` and must match the tunnel that
            // `Connecter` installed.
            using (ServiceController service = new ServiceController("WireGuardTunnel$" + Coffre.Tunnel))
            {
                try
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    // Le service n'existe pas : le tunnel n'a jamais été installé.
                    return false;
                }
            }
        }

        /// <summary>
        /// Every wg and wireguard call goes through here. The tool runs without a window,
        /// optionally reads one line on standard input, and returns its standard output. A non-zero
        /// exit becomes an InvalidOperationException carrying stderr followed by stdout.
        /// </summary>
        static string Lancer(string outil, string arguments, string entree)
        {
            ProcessStartInfo info = new ProcessStartInfo(outil, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = entree != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process processus = Process.Start(info))
            {
                if (entree != null)
                {
                    // Closing the input stream after writing marks the end of input for the tool.
                    processus.StandardInput.WriteLine(entree);
                    processus.StandardInput.Close();
                }
                // Les erreurs sont lues en parallèle : un tampon plein bloquerait l'outil.
                Task<string> erreurs = processus.StandardError.ReadToEndAsync();
                // Standard output is read to the end before `WaitForExit`, while stderr drains in
                // the background task.
                string sortie = processus.StandardOutput.ReadToEnd();
                processus.WaitForExit();
                if (processus.ExitCode != 0)
                {
                    throw new InvalidOperationException("WireGuard a refusé (" + Path.GetFileName(outil) + " " + arguments + ") : " + (erreurs.Result + sortie).Trim());
                }
                return sortie;
            }
        }
    }

    // Un tunnel fictif pour la démonstration : rien n'est lancé, les chiffres grandissent avec le temps.
    public sealed class MoteurDemo : IMoteurTunnel
    {
        /// <summary>
        /// Guards `debut` so that `Connecter`, `Deconnecter` and `Lire` see one consistent value
        /// across threads.
        /// </summary>
        readonly object verrou = new object();
        /// <summary>
        /// Null means disconnected; otherwise it holds the UTC moment of the last `Connecter`.
        /// </summary>
        DateTime? debut;

        public bool WireGuardInstalle
        {
            get { return true; }
        }

        public void Connecter(string fichier)
        {
            lock (verrou) { debut = DateTime.UtcNow; }
        }

        public void Deconnecter()
        {
            lock (verrou) { debut = null; }
        }

        public EtatTunnel Lire()
        {
            DateTime? depuis;
            lock (verrou) { depuis = debut; }
            if (depuis == null)
            {
                return new EtatTunnel();
            }
            // Example: 130 s after connecting, the handshake age is 10, Recus is 6,242,400 and
            // Envoyes is 910,900. The modulo keeps the age under 180, so `Connecte` stays true
            // while connected.
            long secondes = (long)(DateTime.UtcNow - depuis.Value).TotalSeconds;
            // WireGuard renouvelle l'échange toutes les deux minutes.
            return new EtatTunnel { ServiceActif = true, SecondesDepuisEchange = secondes % 120, Recus = 2400 + secondes * 48000, Envoyes = 900 + secondes * 7000 };
        }

        public string[] GenererCles()
        {
            // Two independent random values; the second is not computed from the first.
            return new[] { Hasard(), Hasard() };
        }

        static string Hasard()
        {
            // 32 bytes encode to 44 base64 characters, the length of a WireGuard key.
            byte[] octets = new byte[32];
            using (RandomNumberGenerator generateur = RandomNumberGenerator.Create())
            {
                generateur.GetBytes(octets);
            }
            return Convert.ToBase64String(octets);
        }
    }

    public static class InstallationWireGuard
    {
        const string Lien = "https://download.wireguard.com/windows-client/wireguard-installer.exe";

        // Télécharge l'installateur officiel de WireGuard, le lance et attend la fin.
        public static void Installer()
        {
            // A fixed name in the temp folder, overwritten on each install.
            string fichier = Path.Combine(Path.GetTempPath(), "wireguard-installer.exe");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(Lien, fichier);
                }
            }
            catch (WebException e)
            {
                // Download failures are raised as InvalidOperationException, the same type
                // `Lancer` throws.
                throw new InvalidOperationException("Le téléchargement de WireGuard a échoué : " + e.Message);
            }
            // Shell execution lets Windows show the elevation prompt the installer may need.
            using (Process processus = Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true }))
            {
                processus.WaitForExit();
                if (processus.ExitCode != 0)
                {
                    throw new InvalidOperationException("L'installation de WireGuard n'est pas allée au bout.");
                }
            }
        }
    }
}
