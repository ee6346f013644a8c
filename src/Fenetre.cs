/*
 * Builds a fixed-size window that shows the tunnel state as a coloured padlock, a title, a detail
 * line and one action button whose job changes with that state. A one-second timer calls
 * Rafraichir, which reads the tunnel off the UI thread; Afficher then rebuilds every label and
 * every enabled flag from `dernier`, `config` and `occupe`. Long operations such as installing,
 * connecting, disconnecting, setting up a server or requesting a place all go through Occuper,
 * which locks the buttons, runs the work on the thread pool and refreshes afterwards. The public
 * setters must be called before the form is shown, because the Shown handler reads them to start
 * one automatic run: request a place, open the radar with a capture, or connect and save a
 * screenshot before closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace VPNFacile
{
    public sealed class Fenetre : Form
    {
        static readonly Color Fond = Color.FromArgb(246, 247, 249);
        static readonly Color Encre = Color.FromArgb(28, 33, 40);
        static readonly Color Discret = Color.FromArgb(92, 101, 112);
        /// <summary>
        /// Vert also means "locked": DessinerVoyant draws a closed padlock only when the indicator
        /// colour equals it, so every other state colour draws an open one.
        /// </summary>
        static readonly Color Vert = Color.FromArgb(22, 143, 88);
        static readonly Color Gris = Color.FromArgb(150, 157, 166);
        static readonly Color Orange = Color.FromArgb(214, 124, 18);
        static readonly Color Rouge = Color.FromArgb(200, 50, 50);
        static readonly Color Bleu = Color.FromArgb(32, 96, 200);

        readonly IMoteurTunnel moteur;
        readonly Coffre coffre;
        /// <summary>
        /// trouverIp and demanderPlace are invoked inside Task.Run, so they run on a pool thread
        /// and must not touch controls.
        /// </summary>
        readonly Func<EtatTunnel, string> trouverIp;
        readonly Func<ICollection<IPAddress>, List<Connexion>> lireRadar;
        readonly Func<ConfigWireGuard> demanderPlace;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the refresh handler can update
        /// controls directly.
        /// </summary>
        readonly System.Windows.Forms.Timer minuteur = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly Panel voyant = new Panel();
        readonly Label lblEtat = new Label(), lblDetail = new Label();
        readonly Button btnAction = new Button();
        readonly Label lblServeur = new Label(), lblProtection = new Label(), lblAdresse = new Label(), lblTrafic = new Label();

        readonly Button btnImporter = new Button(), btnServeur = new Button(), btnGratuit = new Button(), btnRadar = new Button();
        readonly CheckBox chkBouclier = new CheckBox();
        readonly Button btnSites = new Button();

        /// <summary>
        /// Null means no server has been chosen yet; Afficher, ClicAction and ClicBouclier each
        /// branch on it.
        /// </summary>
        ConfigWireGuard config;
        EtatTunnel dernier = new EtatTunnel();
        Color couleurVoyant = Gris;
        /// <summary>
        /// occupe is true while Occuper runs a job, and Rafraichir does nothing during that time.
        /// lectureEnCours stops async timer ticks from starting a second read while one is still
        /// awaiting.
        /// </summary>
        bool occupe, lectureEnCours;
        /// <summary>
        /// Lets the public-address lookup run once per connection. It is reset on disconnect and
        /// after each successful Connecter.
        /// </summary>
        bool adresseVerifiee;
        /// <summary>
        /// While true, ClicBouclier ignores checkbox changes, so loading the stored value at
        /// startup does not save it straight back.
        /// </summary>
        bool chargement;
        bool placeAuDemarrage;
        /// <summary>
        /// Time of the last successful connect request, used by Afficher to allow 25 seconds before
        /// declaring the server silent.
        /// </summary>
        DateTime? debutConnexion;
        /// <summary>
        /// Screenshot paths; a non-null value starts the matching automatic run when the form is
        /// shown.
        /// </summary>
        string parcoursImage, radarImage;

        public Fenetre(IMoteurTunnel moteur, Coffre coffre,
                       Func<EtatTunnel, string> trouverIp,
                       Func<ICollection<IPAddress>, List<Connexion>> lireRadar,
                       Func<ConfigWireGuard> demanderPlace)
        {
            this.moteur = moteur;
            this.coffre = coffre;
            this.trouverIp = trouverIp;
            this.lireRadar = lireRadar;
            this.demanderPlace = demanderPlace;
            Text = "VPN Facile";
            // Automatic scaling is turned off because the constructor scales the layout itself
            // from the screen DPI at the end.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(440, 664);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Fond;
            ForeColor = Encre;
            Font = new Font("Segoe UI", 10);

            // If the icon cannot be extracted, the ArgumentException is swallowed and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            voyant.SetBounds(180, 24, 80, 80);
            voyant.Paint += DessinerVoyant;
            Controls.Add(voyant);

            Placer(lblEtat, 20, 112, 400, 38, new Font("Segoe UI Semibold", 18), Encre, ContentAlignment.MiddleCenter);
            Placer(lblDetail, 30, 150, 380, 62, Font, Discret, ContentAlignment.TopCenter);

            btnAction.SetBounds(60, 216, 320, 50);
            btnAction.FlatStyle = FlatStyle.Flat;
            btnAction.FlatAppearance.BorderSize = 0;
            btnAction.Font = new Font("Segoe UI Semibold", 12);
            btnAction.ForeColor = Color.White;
            btnAction.Click += ClicAction;
            Controls.Add(btnAction);

            var carte = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            carte.SetBounds(20, 284, 400, 170);
            Controls.Add(carte);
            // Rows are 36 high on a 39 stride, so they sit at y = 10, 49, 88 and 127; the last one
            // ends at 163, inside the card's 170 height.
            int y = 10;
            foreach (Label l in new[] { lblServeur, lblProtection, lblAdresse, lblTrafic })
            {
                l.SetBounds(12, y, 374, 36);
                l.AutoSize = false;
                carte.Controls.Add(l);
                y += 39;
            }

            chkBouclier.Text = "Bouclier : bloquer pubs et pisteurs (DNS AdGuard, gratuit)";
            chkBouclier.SetBounds(22, 462, 400, 28);
            chkBouclier.Font = new Font("Segoe UI", 9F);
            chkBouclier.CheckedChanged += ClicBouclier;
            Controls.Add(chkBouclier);

            Bouton(btnImporter, "Importer un fichier VPN…", 20, 498, 195, ClicImporter);
            Bouton(btnServeur, "Installer sur mon serveur…", 225, 498, 195, ClicServeur);
            Bouton(btnRadar, "Radar : qui parle à qui ?", 20, 542, 195, ClicRadar);
            Bouton(btnGratuit, "Serveur de Mathis (gratuit)", 225, 542, 195, ClicPartage);
            Bouton(btnSites, "Sites qui passent sans le VPN…", 20, 586, 400, ClicSites);

            using (var g = CreateGraphics())
            {
                // For example, 144 DPI gives a zoom of 1.5, which scales the 440×664 layout to
                // 660×996.
                float zoom = g.DpiX / 96f;
                if (zoom != 1f) Scale(new SizeF(zoom, zoom));
            }

            minuteur.Tick += async (s, e) => await Rafraichir();
            // The saved config is loaded here rather than in the constructor. The first refresh is
            // awaited before the timer starts, so `dernier` holds real state when the branch below
            // runs. Only one automatic run starts: a place request takes priority over a radar
            // capture, and a radar capture over the connection run.
            Shown += async (s, e) => {
                config = coffre.Charger();
                chargement = true;
                chkBouclier.Checked = coffre.Bouclier;
                chargement = false;
                await Rafraichir();
                minuteur.Start();
                // The connection run is started with PerformClick, which goes through ClicAction.
                // With no config that leads to ClicPartage, and ClicPartage clicks again once the
                // new config is adopted.
                if (placeAuDemarrage && moteur.WireGuardInstalle && !dernier.ServiceActif)
                    ClicPartage(this, EventArgs.Empty);
                else if (radarImage != null) OuvrirRadar(radarImage);
                else if (parcoursImage != null) btnAction.PerformClick();
            };
        }

        void Placer(Label l, int x, int y, int largeur, int hauteur, Font police, Color couleur, ContentAlignment alignement)
        {
            l.SetBounds(x, y, largeur, hauteur);
            l.AutoSize = false;
            l.Font = police;
            l.ForeColor = couleur;
            l.TextAlign = alignement;
            Controls.Add(l);
        }

        void Bouton(Button b, string texte, int x, int y, int largeur, EventHandler clic)
        {
            b.Text = texte;
            b.SetBounds(x, y, largeur, 36);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            b.BackColor = Color.White;
            b.Font = new Font("Segoe UI", 9);
            b.Click += clic;
            Controls.Add(b);
        }

        void DessinerVoyant(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var taille = voyant.ClientSize;
            // On the 80-pixel panel: margin 4, circle diameter 72, padlock body 25.92 × 19.44,
            // shackle radius 9.36 and stroke 72/14 ≈ 5.14.
            int marge = taille.Width / 20, d = taille.Width - marge * 2;

            using (var pinceau = new SolidBrush(couleurVoyant))
                e.Graphics.FillEllipse(pinceau, marge, marge, d, d);

            using (var blanc = new SolidBrush(Color.White))
            using (var trait = new Pen(Color.White, d / 14f))
            {
                float cx = taille.Width / 2f, cy = taille.Height / 2f;
                float largeur = d * 0.36f, hauteur = d * 0.27f, arc = d * 0.13f;
                bool verrouille = couleurVoyant == Vert;

                float corps = cy - hauteur * 0.15f;
                e.Graphics.FillRectangle(blanc, cx - largeur / 2, corps, largeur, hauteur);
                // When open, the shackle is lifted by 0.8 of its radius. The left leg then stops
                // short of the body and leaves a gap, while the right leg still reaches the body.
                float cache = verrouille ? 0 : arc * 0.8f;
                // Angles 180 to 360 draw the top half of the circle, so both ends land at corps −
                // 0.5·arc − cache, where the legs begin.
                e.Graphics.DrawArc(trait, cx - arc, corps - arc * 1.5f - cache, arc * 2, arc * 2, 180, 180);
                e.Graphics.DrawLine(trait, cx - arc, corps - arc * 0.5f - cache, cx - arc, corps - (verrouille ? 0 : cache));
                e.Graphics.DrawLine(trait, cx + arc, corps - arc * 0.5f - cache, cx + arc, corps);
            }
        }

        void Etat(Color couleur, string titre, string detail)
        {
            couleurVoyant = couleur;
            // Invalidate makes the panel repaint through DessinerVoyant with the new colour.
            voyant.Invalidate();
            lblEtat.Text = titre;
            lblDetail.Text = detail;
        }

        void Action(string texte, Color couleur)
        {
            btnAction.Text = texte;
            btnAction.BackColor = couleur;
        }

        async Task Rafraichir()
        {
            // Skipped while a job runs or while another read is pending; the next timer tick tries
            // again.
            if (lectureEnCours || occupe) return;
            lectureEnCours = true;
            try
            {
                // The tunnel state is read on the thread pool so the UI stays responsive, and it
                // is stored in `dernier` for every other method.
                dernier = await Task.Run(() => moteur.Lire());
                Afficher();
                if (dernier.Connecte && !adresseVerifiee)
                {
                    // The flag is set before awaiting, so a failed lookup is not retried on later
                    // ticks until the flag is reset.
                    adresseVerifiee = true;
                    await VerifierAdresse();
                }
                // The automatic run finishes only after the address line has been filled in,
                // whether it succeeded or failed, so the screenshot includes it.
                if (parcoursImage != null && dernier.Connecte && adresseVerifiee)
                    TerminerParcours();
            }
            catch (Exception e) { lblDetail.Text = "Lecture de l'état impossible : " + e.Message; }
            finally { lectureEnCours = false; }
        }

        void Afficher()
        {
            // Import and server setup stay disabled while the service is active, so the config
            // cannot change under a running tunnel.
            btnImporter.Enabled = btnServeur.Enabled = !dernier.ServiceActif && !occupe;
            chkBouclier.Enabled = config != null && !dernier.ServiceActif && !occupe;
            btnAction.Enabled = btnGratuit.Enabled = !occupe;

            if (config != null)
            {
                lblServeur.Text = "Serveur : " + config.NomServeur;
                int exceptions = coffre.Sites.Count;
                // The kill switch counts as working only if the config supports it and no site is
                // excluded. For example, CoupeCircuit with 2 excluded sites reads "coupé, 2 sites
                // passent" in orange.
                bool coupe = config.CoupeCircuit && exceptions == 0;
                lblProtection.Text = coupe
                    ? (dernier.ServiceActif ? "Coupe-circuit : actif, rien ne sort hors du tunnel." : "Coupe-circuit : s'activera à la connexion.")
                    : (config.CoupeCircuit ? "Coupe-circuit : coupé, " + exceptions + (exceptions > 1 ? " sites passent" : " site passe") + " sans le VPN." : "Coupe-circuit : non disponible avec ce fichier.");
                lblProtection.ForeColor = coupe ? Vert : Orange;
            }
            else
            {
                lblServeur.Text = "Serveur : aucun pour l'instant";
                lblProtection.Text = "Coupe-circuit : —";
                lblProtection.ForeColor = Encre;
            }

            lblTrafic.Text = dernier.ServiceActif
                ? "Reçu " + Analyse.Taille(dernier.Recus) + "  ·  Envoyé " + Analyse.Taille(dernier.Envoyes)
                : "Trafic : —";

            // Checks run in priority order: software missing, then no server, then connected, then
            // service up but not connected, then idle. Each one sets both the state and the
            // button.
            if (!moteur.WireGuardInstalle)
            {
                Etat(Gris, "WireGuard manque", "VPN Facile s'appuie sur WireGuard, gratuit et officiel, pour chiffrer ta connexion.");
                Action("Installer WireGuard", Bleu);
                return;
            }
            if (config == null)
            {
                Etat(Gris, "Aucun serveur", "Utilise gratuitement le serveur de Mathis, ou importe ton propre fichier VPN (.conf).");
                Action("Utiliser le serveur de Mathis", Vert);
                return;
            }
            if (dernier.Connecte)
            {
                Etat(Vert, "Protégé", "Ta connexion est chiffrée et passe par ton serveur VPN.");
                Action("Déconnecter", Discret);
                return;
            }
            if (dernier.ServiceActif)
            {
                // Ten seconds after a connect the state still shows orange "Connexion…", and after
                // 25 seconds it turns red. If debutConnexion is null, for example when the service
                // was already active at launch, the state goes straight to red.
                bool attente = debutConnexion != null && (DateTime.UtcNow - debutConnexion.Value).TotalSeconds < 25;
                if (attente)
                {
                    Etat(Orange, "Connexion…", "Recherche du serveur.");
                }
                else
                {
                    Etat(Rouge, "Le serveur ne répond pas",
                        config.CoupeCircuit ? "Internet reste bloqué pour ne rien laisser fuiter. Clique sur Déconnecter pour le retrouver." : "Vérifie que le serveur est allumé et que son port UDP est ouvert.");
                }
                Action("Déconnecter", Discret);
                return;
            }
            // Cleared once the service is down, so a later connect starts a fresh 25-second grace
            // period.
            debutConnexion = null;
            Etat(Gris, "Non protégé", "Ton fournisseur internet et le Wi-Fi peuvent voir où tu navigues.");
            Action("Connecter", Vert);
        }

        /// <summary>
        /// The same button does different jobs. The action is chosen from the current state in the
        /// same order Afficher uses to label the button.
        /// </summary>
        async void ClicAction(object sender, EventArgs e)
        {
            if (!moteur.WireGuardInstalle)
            {
                await Occuper("Installation de WireGuard…", InstallationWireGuard.Installer);
            }
            else if (config == null)
            {
                ClicPartage(sender, e);
            }
            else if (dernier.ServiceActif)
            {
                // The reset only runs if the disconnect did not throw, because Occuper skips
                // `ensuite` after an error.
                await Occuper("Déconnexion…", moteur.Deconnecter, () => { adresseVerifiee = false; lblAdresse.Text = ""; });
            }
            else
            {
                await Connecter();
            }
        }

        async Task Connecter()
        {
            // Everything the worker needs is read on the UI thread first, because the job runs
            // inside Task.Run and must not read controls. `introuvables` is filled by the worker
            // and read after the await.
            string fichier = coffre.Chemin;
            List<string> sites = coffre.Sites;
            ConfigWireGuard actuelle = config;
            bool bouclier = chkBouclier.Checked;
            List<string> introuvables = null;
            await Occuper(sites.Count > 0 ? "Connexion et sites sans VPN…" : "Connexion…", () =>
            {
                coffre.Enregistrer(actuelle, bouclier);
                moteur.Connecter(fichier);
                if (sites.Count == 0) return;
                // Polls up to 30 × 500 ms = 15 seconds for the tunnel to connect. Name resolution
                // goes ahead even if it never connects.
                for (int i = 0; i < 30 && !moteur.Lire().Connecte; i++) Thread.Sleep(500);
                SitesSansVpn.ViderCacheDns();
                var exceptions = SitesSansVpn.Resoudre(sites, Dns.GetHostAddresses, 300, out introuvables);
                // If no site resolved, the tunnel is left as it is; otherwise the addresses are
                // recorded with coffre.Exclure and the tunnel is restarted.
                if (exceptions.Count == 0) return;
                coffre.Exclure(exceptions);
                moteur.Deconnecter();
                moteur.Connecter(fichier);
                SitesSansVpn.ViderCacheDns();
            }, () => { debutConnexion = DateTime.UtcNow; adresseVerifiee = false; });
            if (introuvables != null && introuvables.Count > 0)
                MessageBox.Show(this, "Ces sites sont introuvables pour l'instant et passent encore par le VPN :\n" + string.Join("\n", introuvables), "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void ClicSites(object sender, EventArgs e)
        {
            // The dialog receives the current list and whether the service is active. Its Sites
            // are saved after it closes whatever result it returns, and Afficher then updates the
            // excluded-site count.
            using (var fenetre = new FenetreSites(coffre.Sites, dernier.ServiceActif))
            {
                fenetre.ShowDialog(this);
                try { coffre.EnregistrerSites(fenetre.Sites); }
                catch (Exception erreur) { MessageBox.Show(this, erreur.Message, "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            Afficher();
        }

        async Task Occuper(string message, Action travail, Action ensuite = null)
        {
            // The buttons are disabled directly because Afficher will not run again until the job
            // ends.
            occupe = true;
            btnAction.Enabled = btnImporter.Enabled = btnServeur.Enabled = btnGratuit.Enabled = chkBouclier.Enabled = false;
            Etat(Orange, message, "");
            // Any exception from the job is shown in a message box, and `ensuite` is skipped in
            // that case.
            try { await Task.Run(travail); if (ensuite != null) ensuite(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { occupe = false; }
            await Rafraichir();
        }

        async Task VerifierAdresse()
        {
            lblAdresse.ForeColor = Encre;
            lblAdresse.Text = "Adresse visible : vérification…";
            // The worker gets a snapshot of the state from when the check started, not whatever
            // `dernier` holds when the thread runs.
            EtatTunnel etat = dernier;
            try
            {
                string ip = await Task.Run(() => trouverIp(etat));
                lblAdresse.ForeColor = Vert;
                lblAdresse.Text = "Adresse que voient les sites : " + ip;
            }
            catch (Exception)
            {
                lblAdresse.ForeColor = Orange;
                lblAdresse.Text = "Adresse visible : vérification impossible pour l'instant.";
            }
        }

        void ClicImporter(object sender, EventArgs e)
        {
            using (var boite = new OpenFileDialog { Title = "Choisis ton fichier VPN", Filter = "Fichier WireGuard (*.conf)|*.conf|Tous les fichiers (*.*)|*.*" })
            {
                if (boite.ShowDialog(this) != DialogResult.OK) return;
                // Only invalid-config, I/O and access errors are turned into a warning; other
                // exceptions are not caught here.
                try { Adopter(ConfigWireGuard.Lire(File.ReadAllText(boite.FileName))); }
                catch (Exception ex) when (ex is ConfigInvalide || ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show(this, ex.Message, "Fichier refusé", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        void Adopter(ConfigWireGuard nouvelle)
        {
            // Each warning needs its own Yes. The first refusal returns before anything is saved,
            // so the previous config stays in place.
            foreach (string a in nouvelle.Avertissements())
                if (MessageBox.Show(this, a + "\n\nL'utiliser quand même ?", "VPN Facile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            // The current checkbox value is saved together with the new config, and the address
            // line is cleared because it described the old server.
            coffre.Enregistrer(nouvelle, chkBouclier.Checked);
            config = nouvelle;
            lblAdresse.Text = "";
            Afficher();
        }

        async void ClicServeur(object sender, EventArgs e)
        {
            string saisie = Interaction.InputBox(
                "Comment te connectes-tu à ton serveur Linux ?\nExemple : ubuntu@203.0.113.10\n\nSur Oracle Cloud, l'utilisateur est « ubuntu ».",
                "Installer sur mon serveur");
            if (string.IsNullOrWhiteSpace(saisie)) return;
            // "ubuntu@host" gives user ubuntu; a bare "host" falls back to root; "a@b@c" splits
            // into three parts and is rejected below.
            string[] morceaux = saisie.Trim().Split('@');
            string utilisateur = morceaux.Length == 2 ? morceaux[0] : "root";
            string hote = morceaux[morceaux.Length - 1];
            if (morceaux.Length > 2 || !Serveur.UtilisateurValide(utilisateur) || !Serveur.HoteValide(hote))
            {
                MessageBox.Show(this, "Cette adresse n'est pas valide. Exemple : ubuntu@203.0.113.10", "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string cle = null;
            if (MessageBox.Show(this, "Ton serveur utilise-t-il un fichier de clé SSH ?\n(Oui pour Oracle Cloud. Non si tu te connectes par mot de passe.)",
                                "VPN Facile", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                using (var boite = new OpenFileDialog { Title = "Choisis ta clé SSH privée" })
                {
                    if (boite.ShowDialog(this) != DialogResult.OK) return;
                    cle = boite.FileName;
                    if (!Serveur.CheminSur(cle))
                    {
                        MessageBox.Show(this, "Le chemin de cette clé contient un caractère refusé (par exemple & ou %). Déplace-la dans un autre dossier.",
                                        "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            ConfigWireGuard recue = null;
            // `recue` stays null if Installer throws, because Occuper catches the exception, so
            // nothing is adopted in that case.
            await Occuper("Installation sur le serveur…", () => recue = Serveur.Installer(utilisateur, hote, cle));
            if (recue != null) Adopter(recue);
        }

        void ClicBouclier(object sender, EventArgs e)
        {
            // Ignored while the stored value is being loaded, or when there is no config to save
            // it with.
            if (chargement || config == null) return;
            try { coffre.Enregistrer(config, chkBouclier.Checked); }
            catch (Exception erreur) { MessageBox.Show(this, erreur.Message, "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        ICollection<IPAddress> AdressesTunnel()
        {
            // Returns an empty array when the tunnel is down or no server is configured.
            if (!dernier.ServiceActif || config == null) return new IPAddress[0];
            return config.AdressesTunnel();
        }

        void ClicRadar(object sender, EventArgs e) { OuvrirRadar(null); }

        void OuvrirRadar(string image)
        {
            // Both delegates are evaluated on each call, so the radar always sees the current
            // `dernier` and config.
            var fenetre = new FenetreRadar(() => lireRadar(AdressesTunnel()), () => dernier.ServiceActif);
            if (image != null)
            {
                fenetre.CapturerVers(image);
                // In capture mode, closing the radar window also closes this form; BeginInvoke
                // queues Close until after the close event has finished.
                fenetre.FormClosed += (s, e) => BeginInvoke(new Action(Close));
            }
            fenetre.Show(this);
        }

        /// <summary>
        /// This setter and the next one only take effect if called before the form is shown, when
        /// the Shown handler reads them.
        /// </summary>
        public void DemanderPlaceAuDemarrage() { placeAuDemarrage = true; }
        public void CapturerRadar(string image) { radarImage = image; }

        async void ClicPartage(object sender, EventArgs e)
        {
            if (dernier.ServiceActif)
            {
                MessageBox.Show(this, "Déconnecte-toi d'abord pour changer de serveur.", "VPN Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Replacing an existing server needs confirmation; with no config, the place is
            // requested straight away.
            if (config != null && MessageBox.Show(this, "Remplacer ton serveur actuel (" + config.NomServeur + ") par le serveur gratuit de Mathis ?",
                    "VPN Facile", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            ConfigWireGuard recue = null;
            await Occuper("Demande d'une place…", () => recue = demanderPlace());
            if (recue == null) return;
            Adopter(recue);
            // Adopter can be refused at a warning, so the automatic run only goes on to connect
            // when the adopted config really is the one received.
            if (parcoursImage != null && ReferenceEquals(config, recue)) btnAction.PerformClick();
        }

        void ClicGratuit(object sender, EventArgs e)
        {
            var reponse = MessageBox.Show(this,
                "Option 1 : Proton VPN Free (le plus simple)\n" +
                "Crée un compte gratuit, ouvre « Downloads » puis « WireGuard configuration », télécharge le fichier et importe-le ici. " +
                "Le pays et le serveur sont limités.\n\n" +
                "Option 2 : Oracle Cloud Always Free (un serveur à toi)\n" +
                "Crée une machine Ubuntu gratuite, ouvre le port UDP 51820 dans ses règles réseau, puis utilise « Installer sur mon serveur ». " +
                "Plus technique, et l'inscription peut demander une carte bancaire de vérification.\n\n" +
                "Ouvrir la page de Proton VPN ?",
                "Serveurs gratuits", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (reponse == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://protonvpn.com/support/wireguard-configurations/") { UseShellExecute = true });
        }

        /// <summary>
        /// Arms the connection run; TerminerParcours later writes the screenshot to this path.
        /// </summary>
        public void LancerParcours(string image) { parcoursImage = image; }

        void TerminerParcours()
        {
            string image = parcoursImage;
            // The path is cleared and the timer stopped first, so later ticks cannot capture a
            // second time.
            parcoursImage = null;
            minuteur.Stop();
            using (var capture = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // DrawToBitmap renders the whole client area, controls included, into a bitmap the
                // size of the window.
                DrawToBitmap(capture, new Rectangle(Point.Empty, ClientSize));
                capture.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Close is queued with BeginInvoke so it runs after the current refresh has returned.
            BeginInvoke(new Action(Close));
        }
    }
}
