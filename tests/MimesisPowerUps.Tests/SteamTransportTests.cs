/*
 * Checks the Steam message transport against SteamStandIn. An outgoing text leaves as one reliable
 * UTF-8 packet to its peer. An incoming packet reaches the receive callback with its sender once
 * Update runs. A peer the accept predicate refuses never gets a packet through, and a text over
 * 256 KiB is refused without sending anything.
 */
using System.Collections.Generic;
using System.Text;
using MimesisPowerUps.Integration;
using Steamworks;
using Xunit;

namespace MimesisPowerUps.Tests {
    public class SteamTransportTests {
        const int Channel = 77;

        [Fact]
        public void CarriesMessagesBothWaysAndDropsRefusedPeers() {
            SteamStandIn.Reset();
            SteamStandIn.LocalId = 1;
            var received = new List<string>();
            // The first callback admits peer 2 only. The second records each message as
            // "peer:text", so sender and content are checked together. The third callback is left
            // empty here.
            var transport = new SteamTransport(peer => peer == 2, (peer, text) => received.Add(peer + ":" + text), text => { });
            try {
                Assert.True(transport.Send(2, "{\"Kind\":\"hello\"}"));
                SteamStandIn.Packet sent = Assert.Single(SteamStandIn.TakeSent());
                Assert.Equal(2UL, sent.Peer);
                Assert.Equal(EP2PSend.k_EP2PSendReliable, sent.SendType);
                Assert.Equal("{\"Kind\":\"hello\"}", Encoding.UTF8.GetString(sent.Data));

                Assert.True(SteamStandIn.Deliver(2, Channel, Encoding.UTF8.GetBytes("à l'hôte")));
                // A peer the roster refuses gets no session, so its packet never arrives.
                Assert.False(SteamStandIn.Deliver(3, Channel, Encoding.UTF8.GetBytes("intrus")));
                // The received list is only checked after Update, which is where delivered packets
                // reach the callback.
                transport.Update();
                Assert.Equal(new[] { "2:à l'hôte" }, received);

                // Past 256 KiB nothing is sent.
                Assert.False(transport.Send(2, new string('x', 256 * 1024 + 1)));
                Assert.Empty(SteamStandIn.TakeSent());
            } finally { transport.Dispose(); SteamStandIn.Reset(); }
        }
    }
}
