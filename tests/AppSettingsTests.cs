/*
 * Exercises AppSettings loading, saving, URL building and validation against the real settings
 * file. xUnit builds a new instance for each test, so every test gets its own empty config
 * directory. WriteFile seeds hand-written content before Load, and the assertions check both the
 * returned object and the file on disk.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NordaVo.Tests
{
    // ApplicationData = $XDG_CONFIG_HOME sous Linux (variable commune au processus :
    // tous les tests restent dans cette classe, exécutés l'un après l'autre).
    public class AppSettingsTests
    {
        public AppSettingsTests()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nordavo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Each test starts with no settings file in this fresh directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        private static void WriteFile(string json)
        {
            // Nothing has created the settings directory yet when a test seeds content, so the
            // parent folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath));
            File.WriteAllText(AppSettings.FilePath, json);
        }

        [Fact]
        public void FirstRun_WritesFileWithId_AndNextLoadReadsItBack()
        {
            var first = AppSettings.Load();

            Assert.True(File.Exists(AppSettings.FilePath));
            Assert.Matches(new Regex("^[0-9a-f]{32}$"), first.InstanceId);
            // The second Load reads the file the first one wrote, so the id must stay the same
            // across loads.
            Assert.Equal(first.InstanceId, AppSettings.Load().InstanceId);
        }

        [Fact]
        public void HandEditedFile_FillsId_AndResetsOnlyOutOfRangeZooms()
        {
            // Load must accept comments, trailing commas and a lowercase property name here.
            WriteFile("""
                {
                  // édité à la main
                  "host": "erp.local",
                  "ZoomByMonitor": { "A": 1.5, "B": 5.0, "C": 0.1, },
                }
                """);

            var s = AppSettings.Load();

            Assert.Equal("erp.local", s.Host);
            Assert.Matches(new Regex("^[0-9a-f]{32}$"), s.InstanceId);
            Assert.Equal(1.5, s.ZoomByMonitor["A"]);
            // 1.5 is kept, while both 5.0 and 0.1 fall outside the accepted range and are reset to
            // 1.0.
            Assert.Equal(1.0, s.ZoomByMonitor["B"]);
            Assert.Equal(1.0, s.ZoomByMonitor["C"]);
        }

        [Theory]
        [InlineData("{ \"Host\": \"erp.local\" \"Port\": 8443 }")]
        [InlineData("null")]
        public void UnreadableFile_GivesDefaultsWithNewId_AndLeavesFileAsItIs(string content)
        {
            WriteFile(content);

            var s = AppSettings.Load();

            Assert.Equal("", s.Host);
            Assert.Equal("https", s.Protocol);
            Assert.NotNull(s.InstanceId);
            // Load must not overwrite a file it could not read.
            Assert.Equal(content, File.ReadAllText(AppSettings.FilePath));
        }

        [Fact]
        public void Url_FollowsHostProtocolAndPort()
        {
            var s = new AppSettings { Host = " ", Protocol = "http", Port = 8080, StartupUrl = "file:///start.html" };
            // A blank host makes Url fall back to StartupUrl.
            Assert.Equal("file:///start.html", s.Url);

            s.Host = " erp.local ";
            s.Protocol = " HTTP ";
            // The protocol and host are trimmed, and the protocol is lowercased.
            Assert.Equal("http://erp.local:8080", s.Url);

            s.Protocol = "";
            s.Port = null;
            // An empty protocol falls back to https, and a null port leaves no ":port" suffix.
            Assert.Equal("https://erp.local", s.Url);
        }

        [Fact]
        public void IsValid_NeedsHostProtocolAndPortInRange()
        {
            Assert.True(new AppSettings { Host = "erp.local", Port = 65535 }.IsValid());
            Assert.False(new AppSettings { Host = " " }.IsValid());
            // A blank protocol is invalid even though Url would fall back to https.
            Assert.False(new AppSettings { Host = "erp.local", Protocol = " " }.IsValid());
            Assert.False(new AppSettings { Host = "erp.local", Port = 0 }.IsValid());
            Assert.False(new AppSettings { Host = "erp.local", Port = 65536 }.IsValid());
        }

        [Fact]
        public void Save_WritesNoUrlAndNoNullField()
        {
            AppSettings.Save(new AppSettings { Host = "erp.local" });

            var json = File.ReadAllText(AppSettings.FilePath);
            Assert.Contains("erp.local", json);
            // Url is derived and is not stored, and null fields such as Port are left out
            // entirely.
            Assert.DoesNotContain("\"Url\"", json);
            Assert.DoesNotContain("null", json);
        }
    }
}
