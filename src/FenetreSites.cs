/*
 * Shows a dialog for editing a short list of site names that bypass the VPN. The list box is the
 * only store: the constructor fills it from the given names, Ajouter adds checked names, the
 * remove button deletes the selected row, and Sites reads the contents back. Typed text is turned
 * into a site name by SitesSansVpn.NomDepuisLien and refused when that returns null, when the name
 * is already listed or when the list already holds 20 names. After building the controls, the
 * constructor scales the whole window to the screen DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VPNFacile
{
    // Écran « Gérer la liste des sites » : les sites qui refusent les connexions venues
    // d'un VPN et qu'on veut voir passer sans. La liste est volontairement petite :
    // ce menu ne sert qu'à des sites précis.
    public sealed class FenetreSites : Form
    {
        readonly TextBox txtLien = new TextBox();
        readonly Button btnAjouter = new Button();
        readonly ListBox liste = new ListBox();
        readonly Button btnRetirer = new Button();
        readonly Button btnFermer = new Button();
        readonly Label lblMessage = new Label();

        /// <summary>
        /// Builds a new list on each read, so changing the returned list leaves the list box as it
        /// is.
        /// </summary>
        public List<string> Sites => liste.Items.Cast<string>().ToList();

        /// <summary>
        /// connecte only adds a sentence to the reminder label.
        /// </summary>
        public FenetreSites(IEnumerable<string> sites, bool connecte)
        {
            Text = "Sites qui passent sans le VPN";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(420, 504);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(246, 247, 249);
            Font = new Font("Segoe UI", 9.5f);

            var explication = new Label
            {
                Text = "Certains sites refusent les connexions qui viennent d'un VPN (par exemple Reddit, eBay ou canada.ca). "
                     + "Colle ici le lien d'un site qui refuse : il passera par ta connexion normale, sans le VPN. "
                     + "Tout le reste reste protégé.",
                AutoSize = false
            };
            explication.SetBounds(16, 12, 388, 72);
            Controls.Add(explication);

            var etiquette = new Label { Text = "Lien ou nom du site :", AutoSize = false };
            etiquette.SetBounds(16, 88, 388, 20);
            Controls.Add(etiquette);

            txtLien.SetBounds(16, 110, 290, 28);
            txtLien.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps the Enter key from reaching the text box
                    // once Ajouter has handled it.
                    e.SuppressKeyPress = true;
                    Ajouter();
                }
            };
            Controls.Add(txtLien);

            Bouton(btnAjouter, "Ajouter", 314, 108, 90);
            btnAjouter.Click += (s, e) => Ajouter();

            lblMessage.SetBounds(16, 140, 388, 20);
            lblMessage.ForeColor = Color.FromArgb(200, 50, 50);
            Controls.Add(lblMessage);

            liste.SetBounds(16, 164, 388, 180);
            liste.IntegralHeight = false;
            foreach (string site in sites)
            {
                liste.Items.Add(site);
            }

            // The remove button stays enabled only while a row is selected.
            liste.SelectedIndexChanged += (s, e) => btnRetirer.Enabled = liste.SelectedIndex >= 0;
            Controls.Add(liste);

            Bouton(btnRetirer, "Retirer ce site", 16, 352, 140);
            btnRetirer.Enabled = false;
            btnRetirer.Click += (s, e) =>
            {
                if (liste.SelectedIndex >= 0)
                {
                    liste.Items.RemoveAt(liste.SelectedIndex);
                }
            };

            var rappel = new Label
            {
                Text = "Quand un site est dans cette liste, le coupe-circuit de WireGuard ne s'active pas : "
                     + "il bloquerait aussi ces sites." + (connecte ? "\nLes changements comptent à la prochaine connexion." : ""),
                AutoSize = false,
                ForeColor = Color.FromArgb(92, 101, 112)
            };
            rappel.SetBounds(16, 390, 388, 62);
            Controls.Add(rappel);

            Bouton(btnFermer, "Fermer", 314, 462, 90);
            // Fermer closes with OK, and setting it as CancelButton lets Escape close the dialog
            // the same way.
            btnFermer.DialogResult = DialogResult.OK;
            // With no default button, Enter goes only to the text box's KeyDown handler, which
            // adds the site.
            AcceptButton = null;
            CancelButton = btnFermer;

            // Windows Forms n'applique pas seul le facteur DPI à cette fenêtre : on la met à l'échelle.
            using (Graphics graphique = CreateGraphics())
            {
                // For example, at 144 DPI the factor is 1.5, so the 420×504 client area grows to
                // about 630×756 and every control is scaled with it.
                float facteur = graphique.DpiX / 96f;
                if (facteur != 1f)
                {
                    Scale(new SizeF(facteur, facteur));
                }
            }
        }

        /// <summary>
        /// Adds the button to Controls with a fixed height of 30. It must run before the DPI
        /// scaling at the end of the constructor, or the button would keep its unscaled size.
        /// </summary>
        void Bouton(Button b, string texte, int x, int y, int largeur)
        {
            b.Text = texte;
            b.SetBounds(x, y, largeur, 30);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            b.BackColor = Color.White;
            Controls.Add(b);
        }

        /// <summary>
        /// The message label is cleared first, so a successful add leaves no earlier error showing.
        /// </summary>
        void Ajouter()
        {
            lblMessage.Text = "";
            string nom = SitesSansVpn.NomDepuisLien(txtLien.Text);
            if (nom == null)
            {
                lblMessage.Text = "Ce n'est pas un lien de site. Exemple : https://www.reddit.com";
                return;
            }

            // The duplicate check runs on the converted name and compares it exactly, case
            // included.
            if (liste.Items.Contains(nom))
            {
                lblMessage.Text = nom + " est déjà dans la liste.";
                return;
            }

            // The size limit is checked after the duplicate check, so a duplicate entered into a
            // full list gets the duplicate message.
            if (liste.Items.Count >= 20)
            {
                lblMessage.Text = "La liste est pleine (20 sites au plus).";
                return;
            }

            liste.Items.Add(nom);
            // The text box is cleared and focused again so the next link can be typed at once.
            txtLien.Clear();
            txtLien.Focus();
        }
    }
}
