/*
 * Persists per-user window settings as JSON and derives the address the window should open. Load
 * reads the file, or creates it on first run. It then fills in a missing InstanceId and resets bad
 * zoom values before returning. Callers change the properties and call Save to write them back.
 * Url is rebuilt on every read from Protocol, Host and Port, and is never stored in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVo
{
    public class AppSettings
    {
        // Schéma de l'URL ERP : "http" ou "https" (https par défaut si vide)
        public string Protocol { get; set; } = "https";

        // Hôte monté dans l'URL (IP/CNAME/host.domain.tld). Vide par défaut =>
        // l'application démarre sur StartupUrl.
        public string Host { get; set; } = "";

        /// <summary>
        /// When null, no port is added to Url. When set, IsValid accepts only 1 to 65535.
        /// </summary>
        public int? Port { get; set; }

        public string StartupUrl { get; set; } = "https://shell-start.example/startup.html";

        /// <summary>
        /// Load always fills this when it is null, with a GUID formatted as 32 hex digits with no
        /// dashes.
        /// </summary>
        public string InstanceId { get; set; }

        // Zoom mémorisé par écran (clé = identifiant d'affichage, ex
        // "\\.\DISPLAY1"). Valeur = facteur WPF Zoom (1.0 = 100%).
        public Dictionary<string, double> ZoomByMonitor { get; set; }
            = new Dictionary<string, double>();

        // Url calculée depuis Protocol+Host+Port (StartupUrl si Host est vide).
        // JsonIgnore : pas de persistance.
        [JsonIgnore]
        public string Url => BuildUrl();

        private string BuildUrl()
        {
            // A blank Host returns StartupUrl exactly as stored, so Protocol and Port are ignored.
            if (string.IsNullOrWhiteSpace(Host)) return StartupUrl;
            var proto = string.IsNullOrWhiteSpace(Protocol)
                ? "https"
                : Protocol.Trim().ToLowerInvariant();
            var h = Host.Trim();
            var p = Port.HasValue ? $":{Port.Value}" : "";
            return $"{proto}://{h}{p}";
        }

        /// <summary>
        /// This is stricter than Url: a blank Host makes it false here, although Url falls back to
        /// StartupUrl.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(Host)) return false;
            if (string.IsNullOrWhiteSpace(Protocol)) return false;
            if (Port.HasValue && (Port.Value < 1 || Port.Value > 65535)) return false;
            return true;
        }

        /// <summary>
        /// Resolves under the current user's roaming application data folder.
        /// </summary>
        public static string FilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NordaVo", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                // On first run the defaults are written at once, so the generated InstanceId is
                // reused on later launches.
                if (!File.Exists(FilePath))
                {
                    var fresh = new AppSettings();
                    if (fresh.InstanceId == null) fresh.InstanceId = Guid.NewGuid().ToString("N");
                    Save(fresh);
                    return fresh;
                }
                var json = File.ReadAllText(FilePath);
                // AllowTrailingCommas: tolère les virgules parasites si l'utilisateur
                // édite le fichier à la main. ReadCommentHandling.Skip: idem pour le JSONC.
                var opts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                };
                // A file containing only the JSON literal null deserializes to null and is
                // replaced with defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(json, opts) ?? new AppSettings();
                if (s.InstanceId == null) s.InstanceId = Guid.NewGuid().ToString("N");
                if (s.ZoomByMonitor == null) s.ZoomByMonitor = new Dictionary<string, double>();
                else
                {
                    // Garde-fou : remet à 1.0 les entrées hors plage (fichier corrompu manuellement)
                    foreach (var key in new List<string>(s.ZoomByMonitor.Keys))
                    {
                        var v = s.ZoomByMonitor[key];
                        // NaN is tested on its own because it fails every comparison. Infinity and
                        // values such as 5.0 fall outside 0.25 to 3.0 and become 1.0.
                        if (double.IsNaN(v) || v < 0.25 || v > 3.0) s.ZoomByMonitor[key] = 1.0;
                    }
                }
                return s;
            }
            catch
            {
                // Any error while reading or parsing the file gives the defaults and a new id. A
                // file that exists is left untouched (passing lock, hand-edit typo); the defaults
                // are written only where no file exists, as on first run.
                var s = new AppSettings { InstanceId = Guid.NewGuid().ToString("N") };
                if (!File.Exists(FilePath)) Save(s);
                return s;
            }
        }

        public static void Save(AppSettings s)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                var opts = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s, opts));
            }
            catch { }
        }
    }
}
