using System;
using System.IO;
using System.Linq;
using MimesisRunner;
using Steamworks;
using UnityEngine;
using Xunit;

// The mod, the stand-in game and Harmony's patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimesisPowerUps.Tests {
    /// <summary>
    /// The mod started as the runner starts it, in a fresh data folder; Dispose shuts it down.
    /// </summary>
    public sealed class Started : IDisposable {
        public readonly Host Host;
        public readonly string Data;

        public Started() {
            Data = Path.Combine(Path.GetTempPath(), "mimesis-tests-" + Guid.NewGuid().ToString("N"));
            FreshProcess();
            SteamStandIn.Reset();
            Host = Host.Start(Data);
        }

        /// <summary>
        /// Each test starts the mod anew in this one process, and the runner's Quit removed the
        /// previous mod's patches: the mod's once-per-process installs are reset, as in a fresh
        /// game process.
        /// </summary>
        public static void FreshProcess() {
            foreach (var type in typeof(ModEntry).Assembly.GetTypes())
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                    if ((field.Name == "installed" || field.Name == "hooksInstalled") && !field.IsLiteral && !field.IsInitOnly)
                        field.SetValue(null, field.FieldType == typeof(bool) ? (object)false : 0);
        }

        public bool Shows(string text) { return Host.Drawn().Any(entry => entry.Text == text); }

        public void Dispose() {
            Host.Quit();
            SteamStandIn.Reset();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }

    public class StartTests {
        [Fact]
        public void TheModStartsDrawsItsHudOpensTheTeamWindowAndShutsDown() {
            using (var started = new Started()) {
                Assert.Contains(started.Host.Logger.Lines, line => line.StartsWith("Mimesis Power-Ups 0.8.2", StringComparison.Ordinal));
                Assert.Contains(MelonLoader.MelonLogger.Lines, line => line.Contains("points d'intégration du jeu chargés"));
                started.Host.Step();
                Assert.True(started.Shows("0/10 XP"));
                Assert.False(started.Shows("ÉQUIPE"));
                started.Host.Press(KeyCode.Tab);
                Assert.True(started.Shows("ÉQUIPE"));
                Assert.True(File.Exists(Path.Combine(started.Data, "MimesisPowerUps", "settings.json")));
            }
        }
    }
}
