using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VPNFacile
{
    // Le dossier où VPN Facile garde le fichier VPN, le choix du bouclier et les sites sans VPN.
    // Le fichier d'origine est gardé tel quel ; WireGuard lit une copie écrite à partir de lui.
    public sealed class Coffre
    {
        // Le nom du tunnel : celui du fichier que lit WireGuard, sans .conf.
        public const string Tunnel = "VPNFacile";

        readonly string dossier;

        public Coffre(string dossier, bool proteger)
        {
            this.dossier = dossier;
            Directory.CreateDirectory(dossier);
            if (proteger)
            {
                ReserverAuxAdministrateurs(dossier);
            }
        }

        // C:\ProgramData\VPN Facile, lisible par Windows et les administrateurs seulement.
        public static Coffre Normal()
        {
            return new Coffre(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VPN Facile"), true);
        }

        // Deux règles seulement, héritées par tout ce que contient le dossier ; celles du parent sont coupées.
        public static void ReserverAuxAdministrateurs(string dossier)
        {
            DirectorySecurity regles = new DirectorySecurity();
            regles.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType qui in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                regles.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(qui, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.SetAccessControl(dossier, regles);
        }

        // Le fichier que lit WireGuard.
        public string Chemin
        {
            get { return Path.Combine(dossier, Tunnel + ".conf"); }
        }

        string Original { get { return Path.Combine(dossier, "original.txt"); } }
        string Choix { get { return Path.Combine(dossier, "bouclier.txt"); } }
        string ListeSites { get { return Path.Combine(dossier, "sites.txt"); } }

        public void Enregistrer(ConfigWireGuard config, bool bouclier)
        {
            File.WriteAllText(Original, config.Ecrire());
            File.WriteAllText(Choix, bouclier.ToString());
            File.WriteAllText(Chemin, (bouclier ? config.AvecBouclier() : config).Ecrire());
        }

        public ConfigWireGuard Charger()
        {
            return File.Exists(Original) ? ConfigWireGuard.Lire(File.ReadAllText(Original)) : null;
        }

        public bool Bouclier
        {
            get
            {
                bool oui;
                return File.Exists(Choix) && bool.TryParse(File.ReadAllText(Choix).Trim(), out oui) && oui;
            }
        }

        public List<string> Sites
        {
            get { return File.Exists(ListeSites) ? File.ReadAllLines(ListeSites).Where(s => s.Length > 0).ToList() : new List<string>(); }
        }

        public void EnregistrerSites(IEnumerable<string> sites)
        {
            File.WriteAllLines(ListeSites, sites.Select(SitesSansVpn.NomDepuisLien).Where(s => s != null).Distinct());
        }

        // Réécrit le fichier de WireGuard sans ces réseaux ; l'original ne change pas.
        public void Exclure(ICollection<string> reseaux)
        {
            ConfigWireGuard config = Charger();
            File.WriteAllText(Chemin, (Bouclier ? config.AvecBouclier() : config).SansReseaux(reseaux).Ecrire());
        }
    }
}
