using System;
using System.Collections.Generic;
using System.Text;
using Steamworks;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Reliable JSON messages between Steam ids over Steam's peer-to-peer packets, on a channel of
    /// the mod's own so the game's traffic is never read. Only peers that isAllowedPeer accepts are
    /// heard.
    /// </summary>
    public sealed class SteamTransport : IDisposable
    {
        private const int Channel = 77;
        /// <summary>Payloads up to 256 KiB; larger ones are neither sent nor handed on.</summary>
        private const int MaxPayload = 256 * 1024;
        private readonly Func<ulong, bool> isAllowedPeer;
        private readonly Action<ulong, string> receive;
        private readonly Action<string> log;
        private readonly Callback<P2PSessionRequest_t> sessionRequest;
        private readonly HashSet<ulong> peers = new HashSet<ulong>();
        private bool disposed;

        public SteamTransport(Func<ulong, bool> isAllowedPeer, Action<ulong, string> receive, Action<string> log)
        {
            this.isAllowedPeer = isAllowedPeer;
            this.receive = receive;
            this.log = log;
            sessionRequest = Callback<P2PSessionRequest_t>.Create(SessionRequested);
        }

        private void SessionRequested(P2PSessionRequest_t request)
        {
            var id = request.m_steamIDRemote.m_SteamID;
            // A refused peer's session stays closed, so its packets never arrive.
            if (disposed || !isAllowedPeer(id)) return;
            if (SteamNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote)) peers.Add(id);
        }

        /// <summary>
        /// Called on the main thread each frame: hands every waiting message to receive.
        /// </summary>
        public void Update()
        {
            if (disposed) return;
            uint size;
            while (SteamNetworking.IsP2PPacketAvailable(out size, Channel))
            {
                var data = new byte[size];
                uint read; CSteamID sender;
                if (!SteamNetworking.ReadP2PPacket(data, size, out read, out sender, Channel)) return;
                var id = sender.m_SteamID;
                if (read > MaxPayload || !isAllowedPeer(id)) continue;
                peers.Add(id);
                receive(id, Encoding.UTF8.GetString(data, 0, (int)read));
            }
        }

        public bool Send(ulong steamId, string text)
        {
            if (disposed || steamId == 0 || text == null) return false;
            var data = Encoding.UTF8.GetBytes(text);
            if (data.Length > MaxPayload) { log("Message Power-Ups trop volumineux : " + data.Length + " octets."); return false; }
            try
            {
                if (!SteamNetworking.SendP2PPacket(new CSteamID(steamId), data, (uint)data.Length, EP2PSend.k_EP2PSendReliable, Channel)) return false;
                peers.Add(steamId);
                return true;
            }
            catch (Exception ex) { log("Envoi Steam impossible : " + ex.Message); return false; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            sessionRequest.Dispose();
            // Only the mod's channel is closed; the game's own sessions with these peers stay open.
            foreach (var peer in peers)
            {
                try { SteamNetworking.CloseP2PChannelWithUser(new CSteamID(peer), Channel); } catch { }
            }
            peers.Clear();
        }
    }
}
