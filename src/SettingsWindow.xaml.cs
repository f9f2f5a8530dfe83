/*
 * Edits protocol, host and port in a dialog seeded from the given settings. Saving checks the port
 * text, builds a new settings object and validates it, then writes it and closes with a true
 * result. A failure at either check shows a warning and keeps the dialog open.
 */
using System.Windows;

namespace NordaVo
{
    // Dialogue des paramètres : Protocole, Hôte, Port. Enregistrer écrit settings.json ;
    // Annuler (ou fermer) ne touche à rien.
    public partial class SettingsWindow : Window
    {
        public AppSettings Settings { get; private set; }

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            Settings = settings;

            CbProtocol.ItemsSource = new[] { "https", "http" };
            // Only a value that reads "http" after trimming and lowercasing selects http; null,
            // empty or any other value selects https. For example, " HTTP " gives http and "ftp"
            // gives https.
            CbProtocol.SelectedItem = settings.Protocol?.Trim().ToLowerInvariant() == "http" ? "http" : "https";
            TxtHost.Text = settings.Host;
            TxtPort.Text = settings.Port?.ToString();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            int? port = null;
            if (!string.IsNullOrWhiteSpace(TxtPort.Text))
            {
                // This only rejects non-integer text; the 1–65535 range is left to IsValid below.
                if (!int.TryParse(TxtPort.Text.Trim(), out var p))
                {
                    MessageBox.Show(this, "Le port doit être un nombre entier (ou vide).", "Paramètres", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                port = p;
            }

            // The fields this dialog does not show are carried over from the current settings, so
            // they survive the save.
            var edited = new AppSettings
            {
                Protocol = (string)CbProtocol.SelectedItem,
                Host = TxtHost.Text.Trim(),
                Port = port,
                StartupUrl = Settings.StartupUrl,
                InstanceId = Settings.InstanceId,
                ZoomByMonitor = Settings.ZoomByMonitor,
            };
            if (!edited.IsValid())
            {
                MessageBox.Show(this, "L'hôte est obligatoire et le port doit être compris entre 1 et 65535.", "Paramètres", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppSettings.Save(edited);
            // Settings is replaced only after the file is written, so a caller that sees a true
            // result reads exactly what was saved.
            Settings = edited;
            DialogResult = true;
        }
    }
}
