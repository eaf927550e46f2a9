/*
 * Entry point that wires the mod's parts together under MelonLoader. On initialisation it creates
 * the session bridge and installs bundled songs into the user data folder. It then builds the
 * guitar controller, which sends through the session, and routes received guitar messages back to
 * it. Per-frame callbacks forward to the session and guitar. Teardown disposes the guitar before
 * the session.
 */
using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using MimesisPowerUps.Integration;

[assembly: MelonInfo(typeof(MimesisPowerUps.ModEntry), "Mimesis Power-Ups", "0.8.2", "Jallatec")]
[assembly: MelonGame(null, "Mimesis")]

namespace MimesisPowerUps
{
    public sealed class ModEntry : MelonMod
    {
        private SessionBridge session;
        private GuitarMusicController guitar;

        public override void OnInitializeMelon()
        {
            // The session is created outside the try, so it keeps working even when guitar setup
            // fails.
            session = new SessionBridge(text => LoggerInstance.Msg(text), HarmonyInstance);
            try
            {
                var root = Path.Combine(MelonEnvironment.UserDataDirectory, "MimesisPowerUps");
                BundledGuitarSongs.Install(Path.GetDirectoryName(typeof(ModEntry).Assembly.Location), root,
                    text => LoggerInstance.Msg(text));
                guitar = new GuitarMusicController(root, text => LoggerInstance.Msg(text),
                    session.SendGuitarMessage);
                guitar.Install(HarmonyInstance);
                session.GuitarMessageReceived = guitar.Receive;
            }
            catch (Exception ex)
            {
                // On any failure the partly built controller is disposed and nulled, so later
                // frame callbacks skip it.
                if (guitar != null) guitar.Dispose();
                guitar = null;
                LoggerInstance.Warning("Guitare Suno indisponible : " + ex.Message);
            }
            LoggerInstance.Msg("Mimesis Power-Ups 0.8.2"
                + " — Par Jallatec, développé avec une IA. Cellules de Stats, Survie et guitare Suno.");
        }

        /// <summary>
        /// Next UTC time at which an update error may be logged again.
        /// </summary>
        private DateTime nextError = DateTime.MinValue;

        public override void OnUpdate()
        {
            try
            {
                if (session != null) session.Update();
                if (guitar != null) guitar.Update();
            }
            catch (Exception ex)
            {
                // While exceptions keep recurring every frame, the full trace is logged at most
                // once every 10 seconds.
                if (DateTime.UtcNow >= nextError)
                {
                    LoggerInstance.Error(ex.ToString());
                    nextError = DateTime.UtcNow.AddSeconds(10);
                }
            }
        }

        public override void OnLateUpdate()
        {
            if (session != null) session.LateUpdate();
            if (GameAdapter.Instance != null) GameAdapter.Instance.EnforceInputCapture();
        }

        public override void OnGUI()
        {
            if (GameAdapter.Instance != null) GameAdapter.Instance.EnforceInputCapture();
            if (session != null) session.Draw();
        }

        public override void OnDeinitializeMelon()
        {
            // The finally block ensures the session is disposed even if guitar disposal throws.
            try { if (guitar != null) guitar.Dispose(); }
            finally { if (session != null) session.Dispose(); }
        }
    }
}
