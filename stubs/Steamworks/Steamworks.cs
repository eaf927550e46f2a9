// Stand-in for Steam's client API (Steamworks.NET as the game ships it): the local user's id and
// peer-to-peer packets. There is no Steam here: packets live in memory, and SteamStandIn below lets
// a runner or a test play the remote peers (deliver a packet, read what was sent).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object obj) { return obj is CSteamID && Equals((CSteamID)obj); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(CultureInfo.InvariantCulture); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            if (SteamStandIn.LocalId == 0) throw new InvalidOperationException("Steam is not initialized.");
            return new CSteamID(SteamStandIn.LocalId);
        }
    }

    public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendUnreliableNoDelay, k_EP2PSendReliable, k_EP2PSendReliableWithBuffering }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    /// <summary>A registered callback; Steam's callbacks are dispatched as the event happens.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        private static readonly List<Callback<T>> registered = new List<Callback<T>>();
        private readonly DispatchDelegate handler;
        private Callback(DispatchDelegate handler) { this.handler = handler; }

        public static Callback<T> Create(DispatchDelegate handler)
        {
            var callback = new Callback<T>(handler);
            lock (registered) registered.Add(callback);
            return callback;
        }

        public void Dispose() { lock (registered) registered.Remove(this); }

        internal static void Dispatch(T param)
        {
            Callback<T>[] current;
            lock (registered) current = registered.ToArray();
            foreach (var callback in current) callback.handler(param);
        }
    }

    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            SteamStandIn.RequireSteam();
            // Reliable packets go up to 1 MiB, unreliable ones up to 1200 bytes.
            if (steamIDRemote.m_SteamID == 0 || pubData == null || cubData > pubData.Length
                || cubData > (eP2PSendType >= EP2PSend.k_EP2PSendReliable ? 1024 * 1024 : 1200)) return false;
            var data = new byte[cubData];
            Array.Copy(pubData, data, cubData);
            lock (SteamStandIn.Gate)
            {
                // Sending to a user opens the session with that user.
                SteamStandIn.Accepted.Add(steamIDRemote.m_SteamID);
                SteamStandIn.Sent.Add(new SteamStandIn.Packet { Peer = steamIDRemote.m_SteamID, Channel = nChannel, Data = data, SendType = eP2PSendType });
            }
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            SteamStandIn.RequireSteam();
            lock (SteamStandIn.Gate)
            {
                var packet = SteamStandIn.Inbox.Find(p => p.Channel == nChannel);
                pcubMsgSize = packet == null ? 0 : (uint)packet.Data.Length;
                return packet != null;
            }
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            SteamStandIn.RequireSteam();
            pcubMsgSize = 0; psteamIDRemote = new CSteamID(0);
            lock (SteamStandIn.Gate)
            {
                var packet = SteamStandIn.Inbox.Find(p => p.Channel == nChannel);
                if (packet == null || pubDest == null) return false;
                SteamStandIn.Inbox.Remove(packet);
                // A destination smaller than the packet gets its first bytes only.
                pcubMsgSize = (uint)Math.Min(Math.Min(cubDest, (uint)pubDest.Length), (uint)packet.Data.Length);
                Array.Copy(packet.Data, pubDest, pcubMsgSize);
                psteamIDRemote = new CSteamID(packet.Peer);
                return true;
            }
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            SteamStandIn.RequireSteam();
            if (steamIDRemote.m_SteamID == 0) return false;
            lock (SteamStandIn.Gate) SteamStandIn.Accepted.Add(steamIDRemote.m_SteamID);
            return true;
        }

        public static bool CloseP2PChannelWithUser(CSteamID steamIDRemote, int nChannel)
        {
            SteamStandIn.RequireSteam();
            lock (SteamStandIn.Gate) SteamStandIn.Inbox.RemoveAll(p => p.Peer == steamIDRemote.m_SteamID && p.Channel == nChannel);
            return true;
        }
    }

    /// <summary>The runner's and the tests' side of the stand-in: the local user and the remote peers.</summary>
    public static class SteamStandIn
    {
        public sealed class Packet
        {
            public ulong Peer;
            public int Channel;
            public byte[] Data;
            public EP2PSend SendType;
        }

        /// <summary>The local user's Steam id; 0 means Steam is not running.</summary>
        public static ulong LocalId;
        internal static readonly object Gate = new object();
        internal static readonly HashSet<ulong> Accepted = new HashSet<ulong>();
        internal static readonly List<Packet> Inbox = new List<Packet>();
        /// <summary>What the local user sent, oldest first; Peer is the recipient.</summary>
        public static readonly List<Packet> Sent = new List<Packet>();

        internal static void RequireSteam()
        {
            if (LocalId == 0) throw new InvalidOperationException("Steam is not initialized.");
        }

        /// <summary>
        /// A packet from a remote peer. As in Steam, a peer with no open session first raises
        /// P2PSessionRequest_t; unless a handler accepts it, the packet is dropped.
        /// </summary>
        public static bool Deliver(ulong from, int channel, byte[] data)
        {
            bool accepted;
            lock (Gate) accepted = Accepted.Contains(from);
            if (!accepted) Callback<P2PSessionRequest_t>.Dispatch(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(from) });
            lock (Gate)
            {
                if (!Accepted.Contains(from)) return false;
                Inbox.Add(new Packet { Peer = from, Channel = channel, Data = (byte[])data.Clone(), SendType = EP2PSend.k_EP2PSendReliable });
                return true;
            }
        }

        /// <summary>Takes what was sent so far, emptying the list.</summary>
        public static List<Packet> TakeSent()
        {
            lock (Gate) { var sent = new List<Packet>(Sent); Sent.Clear(); return sent; }
        }

        /// <summary>Forgets every session, packet and the local id.</summary>
        public static void Reset()
        {
            lock (Gate) { LocalId = 0; Accepted.Clear(); Inbox.Clear(); Sent.Clear(); }
        }
    }
}
