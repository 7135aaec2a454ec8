/*
 * Sets up the tool's main window: it fills every label, checkbox and button text from App.Loc,
 * shows the current settings by reading App.engineConfig and App.graphicsSettings, and passes user
 * actions to the Sound, Details, Decals, Particles and Textures classes. The texture buttons and
 * the Stop button act only after an OK/Cancel confirmation. A checkbox whose change throws is
 * flipped back, and the error is shown. The shared Ui.InProgress flag decides whether closing the
 * window needs a confirmation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WinForms = System.Windows.Forms;

namespace ConfigTuner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // InitializeComponent must run before the lines below, because it creates the named
            // controls they assign to.
            InitializeComponent();
            Ui.MWindow = this;

            chkSound.Content = App.Loc("chkSound");
            chkSoundTooltip.Content = App.Loc("chkSoundTooltip");
            chkDetails.Content = App.Loc("chkDetails");
            chkDetailsTooltip.Content = App.Loc("chkDetailsTooltip");
            chkDecals.Content = App.Loc("chkDecals");
            chkDecalsTooltip.Content = App.Loc("chkDecalsTooltip");
            chkParticles.Content = App.Loc("chkParticles");
            chkParticlesTooltip.Content = App.Loc("chkParticlesTooltip");
            lblCompress.Content = App.Loc("lblCompress");
            btnCompress.Content = App.Loc("btnCompress");
            btnStop.Content = App.Loc("btnStop");
            btnCleanup.Content = App.Loc("btnCleanup");
            lblTexturesPartial.Content = App.Loc("lblTexturesPartial");

            // Each checkbox starts from the stored setting, not from the XAML default. The return
            // value of Textures.GetState is not used here.
            chkSound.IsChecked = Sound.GetState(App.engineConfig);
            chkDetails.IsChecked = Details.GetState(App.graphicsSettings);
            chkDecals.IsChecked = Decals.GetState(App.engineConfig);
            chkParticles.IsChecked = Particles.GetState(App.engineConfig);
            Textures.GetState();

            (lblDownload.Inlines.FirstOrDefault() as Run).Text = App.Loc("lblDownload");
        }

        private void BtnCompressClick(object sender, RoutedEventArgs e)
        {
            WinForms.DialogResult result = WinForms.MessageBox.Show(App.Loc("TextureRepackMsg"), App.Loc("TextureRepack"), WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Question);
            // The flag is set even when the user cancels. Both texture buttons end in the same
            // Textures.Process call, and only the _isCleanup value set here differs between them.
            Textures._isCleanup = false;
            if (result == WinForms.DialogResult.OK)
            {
                Textures.Process();
            }
        }

        private void BtnCleanupClick(object sender, RoutedEventArgs e)
        {
            WinForms.DialogResult result = WinForms.MessageBox.Show(App.Loc("TextureCleanupMsg"), App.Loc("TextureCleanup"), WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Question);
            Textures._isCleanup = true;
            if (result == WinForms.DialogResult.OK)
            {
                Textures.Process();
            }
        }

        /// <summary>
        /// If Ui.InProgress is false, the window closes with no prompt.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (Ui.InProgress)
            {
                // The prompt's default button is Cancel. Choosing it sets e.Cancel, so the window
                // stays open and the running work goes on.
                if (MessageBox.Show(App.Loc("InProgress"), App.Loc("Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                // Choosing OK shuts down the whole application, not only this window.
                Application.Current.Shutdown();
            }
        }

        private void BtnStopClick(object sender, RoutedEventArgs e)
        {
            if (WinForms.MessageBox.Show(App.Loc("TextureTerminateMsg"), App.Loc("TextureTerminate"), WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Question) == WinForms.DialogResult.OK)
            {
                Textures.Terminate();
            }
        }

        private void ChkSound_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            try
            {
                // When a WPF checkbox raises Click, IsChecked has already been toggled, so Value
                // is the state the user wants. The other three checkbox handlers follow the same
                // pattern.
                Sound.SetState(checkBox.IsChecked.Value);
            }
            catch (Exception exception)
            {
                RevertCheckBox(checkBox, exception);
            }
        }

        private void ChkDetails_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            try
            {
                Details.SetState(checkBox.IsChecked.Value);
            }
            catch (Exception exception)
            {
                RevertCheckBox(checkBox, exception);
            }
        }

        private void ChkDecals_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            try
            {
                Decals.SetState(checkBox.IsChecked.Value);
            }
            catch (Exception exception)
            {
                RevertCheckBox(checkBox, exception);
            }
        }

        private void ChkParticles_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            try
            {
                Particles.SetState(checkBox.IsChecked.Value);
            }
            catch (Exception exception)
            {
                RevertCheckBox(checkBox, exception);
            }
        }

        /// <summary>
        /// Undoes a failed checkbox change so the box matches the setting again. For example, a box
        /// just checked (true) whose SetState throws is set back to false. Ui.InProgress is cleared
        /// so a failure does not leave the close prompt turned on.
        /// </summary>
        private static void RevertCheckBox(CheckBox checkBox, Exception exception)
        {
            Ui.InProgress = false;
            checkBox.IsChecked = !checkBox.IsChecked;
            WinForms.MessageBox.Show(exception.Message, App.Loc("Error"), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand);
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the shell, which opens it with the system's
            // default handler.
            Process browser = new Process
            {
                StartInfo =
                {
                    FileName = "https://mods.example/page/",
                    UseShellExecute = true,
                    RedirectStandardOutput = false
                }
            };
            try
            {
                browser.Start();
            }
            catch (Exception)
            {
                // A failure to start is reported in a message box rather than left to escape the
                // click handler.
                WinForms.MessageBox.Show(App.Loc("UnableToOpen"), App.Loc("Message"), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Asterisk);
            }
        }
    }
}
