using System;
using System.Diagnostics;
using System.IO;
using VPNFacile;

namespace VPNFacile.Tests
{
    internal static class Outils
    {
        // VPNFacile.exe, copié à côté des tests avec sa configuration et libwindows.so.
        public static readonly string Exe = typeof(ConfigWireGuard).Assembly.Location;

        public static readonly string Cle = Convert.ToBase64String(new byte[32]);

        // Un fichier valide, que les tests modifient avec Replace.
        public static string Fichier(string routes = "0.0.0.0/0, ::/0")
        {
            return "[Interface]\nPrivateKey = " + Cle + "\nAddress = 10.2.0.2/32\nDNS = 10.2.0.1\n\n[Peer]\nPublicKey = " + Cle
                + "\nAllowedIPs = " + routes + "\nEndpoint = 203.0.113.10:51820\n";
        }

        // Lance VPNFacile.exe sous Mono comme un utilisateur ; rend le code de sortie et ce qu'il écrit sur stderr.
        public static int Lancer(string arguments, out string erreurs)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process processus = Process.Start(info))
            {
                var lecture = processus.StandardError.ReadToEndAsync();
                if (!processus.WaitForExit(90000))
                {
                    processus.Kill();
                    throw new TimeoutException("VPNFacile.exe " + arguments + " ne s'est pas terminé.");
                }
                erreurs = lecture.Result;
                return processus.ExitCode;
            }
        }

        public static string DossierNeuf()
        {
            return Path.Combine(Path.GetTempPath(), "VPNFacileTests-" + Guid.NewGuid().ToString("N"));
        }
    }
}
