using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VPNFacile
{
    // Écran « Radar » : la liste des programmes qui discutent avec Internet, avec pour chacun
    // l'indication qu'ils passent dans le tunnel, à côté du VPN ou restent en local.
    // Aucun historique n'est gardé : la liste vit seulement dans cette fenêtre.
    public sealed class FenetreRadar : Form
    {
        /// <summary>
        /// Called on a worker thread through Task.Run, never on the UI thread; it must not touch
        /// controls.
        /// </summary>
        readonly Func<List<Connexion>> source;
        readonly Func<bool> vpnActif;
        readonly Label resume = new Label();
        readonly Label note = new Label();
        readonly ListView vue = new ListView();
        readonly Timer minuteur = new Timer { Interval = 2000 };
        /// <summary>
        /// Set while a read is in progress so that a tick arriving during a slow read is skipped
        /// instead of stacking a second read.
        /// </summary>
        bool lecture;
        /// <summary>
        /// Path of a pending PNG capture; null means no capture is requested.
        /// </summary>
        string image;

        public FenetreRadar(Func<List<Connexion>> source, Func<bool> vpnActif)
        {
            this.source = source;
            this.vpnActif = vpnActif;
            Text = "Radar - VPN Facile";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(640, 480);
            MinimumSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(246, 247, 249);
            Font = new Font("Segoe UI", 10);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            resume.SetBounds(16, 12, 608, 52);
            resume.Font = new Font("Segoe UI Semibold", 12);
            resume.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(resume);

            vue.SetBounds(16, 70, 608, 346);
            vue.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vue.View = View.Details;
            vue.FullRowSelect = true;
            vue.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            vue.Columns.Add("État", 120);
            vue.Columns.Add("Programme", 140);
            vue.Columns.Add("Parle à", 270);
            vue.Columns.Add("Port", 60);
            Controls.Add(vue);

            note.SetBounds(16, 422, 608, 54);
            note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            note.ForeColor = Color.FromArgb(92, 101, 112);
            note.Font = new Font("Segoe UI", 8.5f);
            note.Text = "Connexions TCP seulement. « Local » : ton PC, ta box ou tes appareils de la maison. "
                + "Rien n'est enregistré : la liste vit seulement dans cette fenêtre.";
            Controls.Add(note);

            // Windows Forms n'applique pas seul le facteur DPI à cette fenêtre : on la met
            // à l'échelle, colonnes comprises.
            using (Graphics graphique = CreateGraphics())
            {
                // At 144 dpi the factor is 1.5, so a 120-pixel column becomes 180 pixels.
                float facteur = graphique.DpiX / 96f;
                if (facteur != 1f)
                {
                    Scale(new SizeF(facteur, facteur));
                }

                // Form.Scale does not resize ListView column widths, so they are scaled here by
                // hand. At a factor of 1 this leaves each width unchanged.
                foreach (ColumnHeader colonne in vue.Columns)
                {
                    colonne.Width = (int)(colonne.Width * facteur);
                }
            }

            // The lambda is async void, so an exception escaping Rafraichir would go to the UI
            // thread. Rafraichir catches everything to prevent that.
            minuteur.Tick += async (s, e) => await Rafraichir();
            // The first read runs as soon as the window shows, and the timer starts only after it,
            // so the list is not left empty for two seconds. A window closed during that read
            // stays stopped.
            Shown += async (s, e) => { await Rafraichir(); if (!IsDisposed) minuteur.Start(); };
            FormClosed += (s, e) => minuteur.Stop();
        }

        // La lecture des connexions se fait hors du thread d'interface pour que la fenêtre reste fluide.
        async Task Rafraichir()
        {
            // The flag is read and written only on the UI thread, because the await resumes there.
            // That makes this check enough without a lock.
            if (lecture)
            {
                return;
            }

            lecture = true;
            try
            {
                List<Connexion> liste = await Task.Run(source);
                Afficher(liste);
                if (image != null)
                {
                    // A capture waits for a completed read, so the image shows real rows rather
                    // than an empty list.
                    Capturer();
                }
            }
            catch (Exception ex)
            {
                // The list from the last successful read stays on screen; only the summary shows
                // the error.
                resume.Text = "Lecture impossible : " + ex.Message;
            }
            finally
            {
                // Cleared even after a failure, or the timer would never read again.
                lecture = false;
            }
        }

        void Afficher(List<Connexion> liste)
        {
            // Un programme qui ouvre la même route plusieurs fois n'apparaît qu'une fois.
            List<Connexion> unique = liste.GroupBy(c => new { c.Statut, c.Programme, Serveur = c.Distante.ToString(), c.Port })
                .Select(g => g.First())
                .OrderBy(c => c.Statut)
                .ThenBy(c => c.Programme, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Counts use the raw list, not the deduplicated one, so a route opened three times
            // counts as three connections.
            int decouvert = liste.Count(c => c.Statut == Statut.Decouvert);
            int protege = liste.Count(c => c.Statut == Statut.Protege);
            // This counts distinct program names, so two routes from one program count as one
            // program.
            int programmes = liste.Where(c => c.Statut == Statut.Decouvert).Select(c => c.Programme).Distinct().Count();

            // When the VPN is off, the count of exposed connections is shown even if it is zero.
            if (!vpnActif())
            {
                resume.ForeColor = Color.FromArgb(200, 50, 50);
                resume.Text = "VPN éteint : " + decouvert + " connexion(s) de " + programmes
                    + " programme(s) sont visibles par ton fournisseur internet.";
            }
            else if (decouvert > 0)
            {
                resume.ForeColor = Color.FromArgb(200, 50, 50);
                resume.Text = "Attention : " + decouvert + " connexion(s) passent à côté du VPN.";
            }
            else
            {
                resume.ForeColor = Color.FromArgb(22, 143, 88);
                resume.Text = "Tout est protégé : " + protege + " connexion(s) passent dans le tunnel.";
            }

            // BeginUpdate and EndUpdate suspend redrawing so the clear and refill do not flicker
            // every two seconds.
            vue.BeginUpdate();
            vue.Items.Clear();
            foreach (Connexion connexion in unique)
            {
                var ligne = new ListViewItem(connexion.Statut == Statut.Protege ? "Protégé"
                    : connexion.Statut == Statut.Decouvert ? "À découvert" : "Local");
                ligne.ForeColor = connexion.Statut == Statut.Protege ? Color.FromArgb(22, 143, 88)
                    : connexion.Statut == Statut.Decouvert ? Color.FromArgb(200, 50, 50) : Color.FromArgb(92, 101, 112);
                ligne.SubItems.Add(connexion.Programme);
                ligne.SubItems.Add(Radar.NomServeur(connexion.Distante));
                ligne.SubItems.Add(connexion.Port.ToString());
                vue.Items.Add(ligne);
            }

            vue.EndUpdate();
        }

        // Capture automatisable : après la prochaine lecture, la zone cliente est écrite
        // dans le fichier PNG indiqué, puis la fenêtre se ferme.
        public void CapturerVers(string chemin)
        {
            image = chemin;
        }

        void Capturer()
        {
            string destination = image;
            // The request is cleared before drawing, so a failing Save is not retried on every
            // tick. The error then surfaces through Rafraichir's catch.
            image = null;
            using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, ClientSize));
                bitmap.Save(destination, System.Drawing.Imaging.ImageFormat.Png);
            }

            // Close is posted rather than called, so the window is not disposed while Rafraichir
            // is still running on it.
            BeginInvoke(new Action(Close));
        }
    }
}
