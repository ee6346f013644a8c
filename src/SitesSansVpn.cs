using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace VPNFacile
{
    // Les sites qui passent par la connexion normale : leurs noms, leurs adresses, et les routes
    // du tunnel qui les laissent de côté.
    public static class SitesSansVpn
    {
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool DnsFlushResolverCache();

        // Le nom du site dans un lien collé ou tapé, ou null si ce n'est pas un site web.
        public static string NomDepuisLien(string texte)
        {
            if (string.IsNullOrWhiteSpace(texte))
            {
                return null;
            }
            string nom = texte.Trim();
            // Un schéma (mais pas "site.ca:8080") : seuls http et https mènent à un site.
            Match schema = Regex.Match(nom, @"^([A-Za-z][A-Za-z0-9+.-]*):(?!\d)");
            if (schema.Success)
            {
                string s = schema.Groups[1].Value.ToLowerInvariant();
                if ((s != "http" && s != "https") || !nom.Substring(schema.Length).StartsWith("//"))
                {
                    return null;
                }
                nom = nom.Substring(schema.Length + 2);
            }
            int fin = nom.IndexOfAny(new[] { '/', '?', '#' });
            if (fin >= 0)
            {
                nom = nom.Substring(0, fin);
            }
            int port = nom.IndexOf(':');
            if (port >= 0)
            {
                nom = nom.Substring(0, port);
            }
            try
            {
                nom = new IdnMapping().GetAscii(nom).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (nom.StartsWith("www."))
            {
                nom = nom.Substring(4);
            }
            IPAddress ip;
            if (!Regex.IsMatch(nom, @"^[a-z0-9-]+(\.[a-z0-9-]+)+$") || IPAddress.TryParse(nom, out ip))
            {
                return null;
            }
            return nom;
        }

        // Le bloc à laisser hors du tunnel : le /24 (IPv4) ou le /48 (IPv6) de l'adresse ; null pour
        // le PC lui-même et le réseau de la maison.
        public static string Reseau(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip) || Radar.EstPrivee(ip))
            {
                return null;
            }
            byte[] octets = ip.GetAddressBytes();
            int garde = octets.Length == 4 ? 3 : 6;
            for (int i = garde; i < octets.Length; i++)
            {
                octets[i] = 0;
            }
            return new IPAddress(octets) + "/" + garde * 8;
        }

        // Le moins de blocs possible qui couvrent `bloc` sans les blocs exclus de la même famille.
        public static List<string> Soustraire(string bloc, IEnumerable<string> exclus)
        {
            KeyValuePair<byte[], int> depart = Lire(bloc);
            List<KeyValuePair<byte[], int>> retires = exclus.Select(Lire).Where(e => e.Key.Length == depart.Key.Length).ToList();
            List<string> resultat = new List<string>();
            Decouper(depart.Key, depart.Value, bloc, retires, resultat);
            return resultat;
        }

        static KeyValuePair<byte[], int> Lire(string bloc)
        {
            string[] morceaux = bloc.Split('/');
            return new KeyValuePair<byte[], int>(IPAddress.Parse(morceaux[0]).GetAddressBytes(), int.Parse(morceaux[1]));
        }

        // Un bloc que rien ne touche est gardé entier (sous son texte d'origine quand il y en a un) ;
        // un bloc entièrement retiré disparaît ; sinon il est coupé en deux moitiés.
        static void Decouper(byte[] reseau, int masque, string texte, List<KeyValuePair<byte[], int>> retires, List<string> resultat)
        {
            List<KeyValuePair<byte[], int>> touches = retires.Where(r => MemeDebut(reseau, r.Key, Math.Min(masque, r.Value))).ToList();
            if (touches.Count == 0)
            {
                resultat.Add(texte ?? new IPAddress(reseau) + "/" + masque);
                return;
            }
            if (touches.Any(r => r.Value <= masque))
            {
                return;
            }
            byte[] haut = (byte[])reseau.Clone();
            haut[masque / 8] |= (byte)(0x80 >> (masque % 8));
            Decouper(reseau, masque + 1, null, touches, resultat);
            Decouper(haut, masque + 1, null, touches, resultat);
        }

        static bool MemeDebut(byte[] a, byte[] b, int bits)
        {
            for (int i = 0; i < bits; i++)
            {
                if (((a[i / 8] ^ b[i / 8]) & (0x80 >> (i % 8))) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        // Cherche chaque site, avec et sans "www.", en laissant `pause` ms entre deux recherches.
        public static List<string> Resoudre(IEnumerable<string> sites, Func<string, IPAddress[]> chercher, int pause, out List<string> introuvables)
        {
            List<string> blocs = new List<string>();
            introuvables = new List<string>();
            bool premiere = true;
            foreach (string site in sites)
            {
                bool trouve = false;
                foreach (string nom in new[] { site, "www." + site })
                {
                    if (!premiere)
                    {
                        Thread.Sleep(pause);
                    }
                    premiere = false;
                    try
                    {
                        foreach (IPAddress ip in chercher(nom))
                        {
                            trouve = true;
                            string r = Reseau(ip);
                            if (r != null && !blocs.Contains(r))
                            {
                                blocs.Add(r);
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
                if (!trouve)
                {
                    introuvables.Add(site);
                }
            }
            return blocs;
        }

        // Vide le cache DNS de Windows, pour que les recherches juste après la connexion soient neuves.
        public static void ViderCacheDns()
        {
            DnsFlushResolverCache();
        }
    }
}
