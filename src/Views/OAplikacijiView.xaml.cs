/*
 * Shows the app's version and runtime details and an activation switch, and opens the vendor
 * website from the footer. The technical texts are filled once in the constructor, while the
 * switch is read again from the activation state on every Loaded. Turning the switch on asks for a
 * code through a dialog, and turning it off asks for confirmation; a declined change is rolled
 * back without running the handler again.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupPanel.Services;

namespace BackupPanel.Views;

public partial class OAplikacijiView : UserControl
{
    private const string WebUrl = "https://vendor.example/";
    /// <summary>
    /// Set while code changes IsChecked, because that raises the same changed handler; without it,
    /// the rollback or the Loaded refresh would open the dialogs.
    /// </summary>
    private bool _suppressSwitch;

    private static Localization L => Localization.Instance;

    public OAplikacijiView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _suppressSwitch = true;
            ActivatedSwitch.IsChecked = Licenca.CheckActivation() == Licenca.ActivationState.Activated;
            _suppressSwitch = false;
        };

        VersionText.Text = BuildInfo.GetVersionText();
        TechRuntime.Text = $".NET {Environment.Version}";
        TechOs.Text = BuildInfo.GetOsName();
        TechArch.Text = BuildInfo.GetArchitecture();
        TechMemory.Text = BuildInfo.GetMemoryUsage();
    }

    /// <summary>Switch Aktivirana: on = ukucaj kôd, off = confirm + deaktiviraj.</summary>
    private void ActivatedSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSwitch) return;
        var owner = Window.GetWindow(this);

        if (ActivatedSwitch.IsChecked == false)
        {
            // Turning OFF → confirm deactivation.
            if (ThemedMessageBox.Show(owner, L["Lic_DeactivateConfirm"], L["App_Title"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Licenca.Deactivate();
                return;
            }
        }
        else
        {
            // Turning ON → ask code (closing without success reverts the switch).
            var dlg = new SifraWindow(L["Lic_ActTitle"], L["Lic_ActPrompt"],
                Licenca.Activate) { Owner = owner };
            if (dlg.ShowDialog() == true) return;
        }

        // Cancelled or deactivation declined → reflect the real state.
        _suppressSwitch = true;
        // Flips back to the previous state: off becomes on when deactivation is declined, and on
        // becomes off when the dialog closes without a valid code.
        ActivatedSwitch.IsChecked = !ActivatedSwitch.IsChecked;
        _suppressSwitch = false;
    }

    // --- Footer links ---------------------------------------------------

    private void FfBlock_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on the hyperlink itself is left to Web_RequestNavigate, so the site opens once
        // rather than twice.
        if (e.OriginalSource is System.Windows.Documents.Hyperlink) return;
        OpenWeb();
    }

    private void Web_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenWeb();
        e.Handled = true;
    }

    private static void OpenWeb()
    {
        Process.Start(new ProcessStartInfo(WebUrl) { UseShellExecute = true });
    }
}
