using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VPNFacile.Tests
{
    // Les fenêtres dans ce processus (sous Xvfb), sur le fil du test : une seule classe, pour
    // qu'aucun autre test ne crée de fenêtre en même temps.
    public class FenetresTests : IDisposable
    {
        readonly SynchronizationContext avant = SynchronizationContext.Current;

        // Les suites des await des fenêtres reviennent sur ce fil, comme dans le programme.
        public FenetresTests()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }

        // Fait tourner les messages de la fenêtre jusqu'à ce que la condition soit vraie ou que
        // le délai soit passé.
        static void Attendre(Func<bool> condition, int delai)
        {
            DateTime fin = DateTime.Now.AddMilliseconds(delai);
            while (!condition() && DateTime.Now < fin)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void PendantUneDemandeDePlaceLeServeurGratuitNePeutPasEtreRedemande()
        {
            string dossier = Outils.DossierNeuf();
            var porte = new ManualResetEventSlim();
            int demandes = 0;
            try
            {
                using (var fenetre = new Fenetre(new MoteurDemo(), new Coffre(dossier, false), etat => "203.0.113.10",
                    ips => new List<Connexion>(), () => { Interlocked.Increment(ref demandes); porte.Wait(); return null; }))
                {
                    fenetre.Show();
                    Button gratuit = fenetre.Controls.OfType<Button>().Single(b => b.Text.StartsWith("Serveur de Mathis"));
                    Attendre(() => false, 300);
                    gratuit.PerformClick();
                    Attendre(() => demandes == 1, 5000);
                    gratuit.PerformClick();
                    Attendre(() => demandes > 1, 1000);

                    Assert.Equal(1, demandes);
                    porte.Set();
                    Attendre(() => gratuit.Enabled, 5000);
                    Assert.True(gratuit.Enabled);
                }
            }
            finally
            {
                porte.Set();
                if (Directory.Exists(dossier))
                {
                    Directory.Delete(dossier, true);
                }
            }
        }

        [Fact]
        public void UnRadarFermePendantSaPremiereLectureNeRelitPlus()
        {
            var porte = new ManualResetEventSlim();
            int lectures = 0;
            try
            {
                var radar = new FenetreRadar(() => { Interlocked.Increment(ref lectures); porte.Wait(); return new List<Connexion>(); }, () => false);
                radar.Show();
                Attendre(() => lectures == 1, 5000);
                radar.Close();
                porte.Set();
                // Le minuteur relit toutes les deux secondes.
                Attendre(() => lectures > 1, 3000);

                Assert.Equal(1, lectures);
            }
            finally
            {
                porte.Set();
            }
        }
    }
}
