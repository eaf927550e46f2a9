/*
 * Tests the progression core on its own, without the game. It covers the expedition lifecycle, the
 * XP curve, release of cells on train return, card choice and stat limits, kill splitting,
 * survival XP, potions, gifts, shame policies, id checks, and saving, restoring and migrating
 * snapshots. Randomness is fixed either by a seeded source or by QueueRandom, which replays chosen
 * draws so a test knows the rarity and stats of each card. Most tests follow the order the game
 * uses: begin an expedition, add XP, complete it, release after a train return, then take and
 * answer choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimesisPowerUps.Core;
using Newtonsoft.Json;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>Replays listed draws, then 0, so a test fixes the cards it gets.</summary>
    sealed class QueueRandom : IRandomSource {
        readonly Queue<int> values;
        public QueueRandom(params int[] values) { this.values = new Queue<int>(values); }
        /// <summary>
        /// The bound is ignored, so an out-of-range queued value reaches the caller unchanged,
        /// which the weighted-draw test relies on; once the queue is empty every draw is 0.
        /// </summary>
        public int Next(int exclusiveUpperBound) { return values.Count > 0 ? values.Dequeue() : 0; }
    }

    public class ProgressionTests {
        // The options SessionBridge.NewEngine uses.
        static ProgressionEngine NewEngine(IRandomSource random = null, ShamePolicy policy = ShamePolicy.HalfBonusDoubleMalus) {
            // Seed 7 keeps card draws the same on every run for tests that pass no source of their
            // own.
            return new ProgressionEngine(new CoreOptions { ShamePolicy = policy, AvoidIneffectiveStats = true }, random ?? new SeededRandomSource(7));
        }

        /// <summary>
        /// Completes with the given survivors and requires the release to succeed, using
        /// train-&lt;expedition&gt; so each expedition gets its own transition id.
        /// </summary>
        static void FinishAndRelease(ProgressionEngine engine, string expedition, params string[] alive) {
            engine.CompleteExpedition(expedition, alive, true);
            Assert.True(engine.ReleaseRewardsAfterTrainReturn("train-" + expedition));
        }

        /// <summary>
        /// Reaching 10 XP makes a level-2 cell at once, but it stays unready until the expedition
        /// completes. No choice is offered until a train return releases it, and a release before
        /// completion returns false.
        /// </summary>
        [Fact]
        public void LevelUpIsOfferedOnlyAfterCompletionAndTrainReturn() {
            var engine = NewEngine();
            engine.BeginExpedition("e1", 0, 0, false);
            Assert.Equal(1, engine.AddXp("p", 10, RewardSource.Combat));
            PlayerProgress player = engine.FindPlayer("p");
            Assert.Equal(2, player.Level);
            Assert.False(player.PendingRewards.Single().Ready);
            Assert.False(engine.ReleaseRewardsAfterTrainReturn("t0"));
            Assert.Null(engine.GetNextChoice("p"));

            engine.CompleteExpedition("e1", new[] { "p" }, true);
            Assert.True(player.PendingRewards.Single().Ready);
            Assert.Null(engine.GetNextChoice("p"));

            Assert.True(engine.ReleaseRewardsAfterTrainReturn("t1"));
            Assert.False(engine.ReleaseRewardsAfterTrainReturn("t1"));
            ChoiceSet choice = engine.GetNextChoice("p");
            Assert.Equal(2, choice.Options.Length);
            Assert.Equal(2, choice.GrantedLevel);
            // Until it is answered, the same ChoiceSet object comes back, so repeated calls do not
            // redraw cards.
            Assert.Same(choice, engine.GetNextChoice("p"));

            // A transition id is used once, even by a later return.
            engine.BeginExpedition("e2", 0, 0, false);
            // A null survivor list is accepted by completion.
            engine.CompleteExpedition("e2", null, true);
            Assert.False(engine.ReleaseRewardsAfterTrainReturn("t1"));
            Assert.True(engine.ReleaseRewardsAfterTrainReturn("t2"));
        }

        [Fact]
        public void XpFollowsTheLevelCurveAndSaturates() {
            var engine = NewEngine();
            // Costs run 10, 13, 17, 22: 25 XP gives two levels and leaves 2.
            Assert.Equal(new long[] { 10, 13, 17, 22 }, Enumerable.Range(1, 4).Select(LevelCurve.CostForLevel));
            Assert.Equal(2, engine.AddXp("p", 25, RewardSource.Combat));
            PlayerProgress player = engine.FindPlayer("p");
            Assert.Equal(new[] { 2, 3 }, player.PendingRewards.Select(r => r.GrantedLevel));
            Assert.Equal(2, player.XpInLevel);
            // XpRemaining is the next cost of 17 minus the 2 already held.
            Assert.Equal(15, player.XpRemaining);
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.AddXp("p", -1, RewardSource.Combat));

            // Two grants of long.MaxValue would overflow a plain sum; the total stays at
            // long.MaxValue instead.
            engine.AddXp("q", long.MaxValue, RewardSource.Combat);
            engine.AddXp("q", long.MaxValue, RewardSource.Combat);
            Assert.Equal(long.MaxValue, engine.FindPlayer("q").TotalXp);
        }

        [Fact]
        public void ChoosingACardChangesStatsWithinLimits() {
            var engine = NewEngine();
            engine.BeginExpedition("e1", 0, 0, false);
            // 23 XP is exactly 10 + 13: two cells, for levels 2 and 3, with nothing left over.
            engine.AddXp("p", 23, RewardSource.Combat);
            FinishAndRelease(engine, "e1");
            PlayerProgress player = engine.FindPlayer("p");

            ChoiceSet first = engine.GetNextChoice("p");
            PowerUpOffer card = first.Options[1];
            StatBlock before = player.Stats.Clone();
            // A wrong choice id or an index past the two options is refused without spending the
            // choice.
            Assert.False(engine.ChoosePowerUp("p", "other", 1));
            Assert.False(engine.ChoosePowerUp("p", first.Id, 2));
            Assert.True(engine.ChoosePowerUp("p", first.Id, 1));
            // MalusAmount is added as it is, so it carries its own sign.
            Assert.Equal(before.Get(card.BonusStat) + card.BonusAmount, player.Stats.Get(card.BonusStat));
            Assert.Equal(before.Get(card.MalusStat) + card.MalusAmount, player.Stats.Get(card.MalusStat));
            Assert.False(engine.ChoosePowerUp("p", first.Id, 1));

            // Stats moved to their limits after the offer: only what fits is applied and recorded.
            ChoiceSet second = engine.GetNextChoice("p");
            Assert.Equal(3, second.GrantedLevel);
            card = second.Options[0];
            // Pushing the card's stats to their limits after the draw leaves none of the card able
            // to take effect.
            player.Stats.Set(card.BonusStat, StatRules.Maximum(card.BonusStat));
            player.Stats.Set(card.MalusStat, StatRules.Minimum(card.MalusStat));
            PowerUpOffer applied;
            // The out overload reports what was actually applied, here 0 and 0. The card still
            // counts as applied and its cell is spent.
            Assert.True(engine.ChoosePowerUp("p", second.Id, 0, out applied));
            Assert.Equal(0, applied.BonusAmount);
            Assert.Equal(0, applied.MalusAmount);
            Assert.Equal(StatRules.Maximum(card.BonusStat), player.Stats.Get(card.BonusStat));
            Assert.Equal(StatRules.Minimum(card.MalusStat), player.Stats.Get(card.MalusStat));
            Assert.Equal(2, player.AppliedPowerUps.Count);
            Assert.Empty(player.PendingRewards);
            Assert.Null(engine.GetNextChoice("p"));
        }

        /// <summary>
        /// The rows expect Health to stop at 200, Stamina at 50 and Speed at 150. ItemCapacity
        /// moves only in whole units up to 5: from 3, a delta of 1.5 gives 1, and from 5, a delta
        /// of 1 gives 0.
        /// </summary>
        [Theory]
        [InlineData(Stat.Health, 190d, 20d, 10d)]
        [InlineData(Stat.Stamina, 60d, -20d, -10d)]
        [InlineData(Stat.Speed, 150d, 5d, 0d)]
        [InlineData(Stat.ItemCapacity, 3d, 1.5d, 1d)]
        [InlineData(Stat.ItemCapacity, 5d, 1d, 0d)]
        public void EffectiveDeltaStopsAtStatLimits(Stat stat, double start, double delta, double expected) {
            var stats = new StatBlock();
            stats.Set(stat, start);
            Assert.Equal(expected, StatRules.EffectiveDelta(stats, stat, delta));
            // NaN is refused by Set itself.
            Assert.Throws<ArgumentOutOfRangeException>(() => stats.Set(stat, double.NaN));
        }

        [Fact]
        public void KillXpIsSplitBetweenParticipants() {
            var engine = NewEngine();
            // With no expedition running, hits are not recorded and kills award nothing.
            Assert.False(engine.RecordHit("m1", "a", true));
            Assert.Empty(engine.AwardKill("m1", 20000010, null, "a"));
            engine.BeginExpedition("e1", 0, 0, false);
            Assert.True(engine.RecordHit("m1", "a", true));
            Assert.True(engine.RecordHit("m1", "b", true));
            // A repeated hit by the same player returns false, and a hit passed with false is not
            // recorded.
            Assert.False(engine.RecordHit("m1", "a", true));
            Assert.False(engine.RecordHit("m1", "d", false));

            // Bombesis gives 10 XP over a, b and the killer c: 3, 3 and 4.
            List<XpGrant> grants = engine.AwardKill("m1", 20000010, null, "c");
            // 10 / 3 gives 3 each, and the remainder of 1 goes to the killer c, who did not hit,
            // so c gets 3 + 1 = 4; hitters come first in the list.
            Assert.Equal(new[] { "a:3", "b:3", "c:4" }, grants.Select(g => g.PlayerId + ":" + g.Xp));
            Assert.Equal(4, engine.FindPlayer("c").TotalXp);
            // The award closes the encounter: a second award is empty and later hits on m1 are
            // refused. An unknown master id gives nothing.
            Assert.Empty(engine.AwardKill("m1", 20000010, null, "c"));
            Assert.False(engine.RecordHit("m1", "d", true));
            Assert.Empty(engine.AwardKill("m2", 424242, null, "c"));
        }

        [Fact]
        public void CombatSharesCountEachParticipantOnce() {
            // With no participants the killer takes all 5. Duplicates, null and empty ids are
            // dropped and the listed killer counts once, so 5 splits over a and k as 2 each, with
            // the remainder of 1 to k.
            Assert.Equal(new[] { "k:5" }, CombatShares.Split(5, null, "k").Select(g => g.PlayerId + ":" + g.Xp));
            Assert.Equal(new[] { "a:2", "k:3" }, CombatShares.Split(5, new[] { "a", "a", null, "", "k" }, "k").Select(g => g.PlayerId + ":" + g.Xp));
            // Zero XP or a missing killer gives an empty list, while negative XP throws.
            Assert.Empty(CombatShares.Split(0, new[] { "a" }, "k"));
            Assert.Empty(CombatShares.Split(5, new[] { "a" }, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => CombatShares.Split(-1, null, "k"));
        }

        /// <summary>
        /// The id is tried first; ids 0 and -1 fall back to the name, which also matches in lower
        /// case with an underscore. An unknown id of 12345 gives 0 even with a known name.
        /// </summary>
        [Theory]
        [InlineData(20000004, null, 8)]
        [InlineData(0, "Brute Bunny", 8)]
        [InlineData(-1, "brute_bunny", 8)]
        [InlineData(12345, "Brute Bunny", 0)]
        [InlineData(0, null, 0)]
        public void EnemyXpResolvesByIdThenName(int masterId, string name, int xp) {
            Assert.Equal(xp, EnemyCatalog.GetXp(masterId, name));
        }

        [Fact]
        public void SurvivalXpOnlyOnSuccessButCellsStillReady() {
            var engine = NewEngine();
            engine.BeginExpedition("ok", 3, 2, false);
            // 3 skulls and 2 coins give 4 x 3 + 2 + 1 = 15. A survivor listed twice is paid once,
            // and null or empty names are skipped.
            List<XpGrant> grants = engine.CompleteExpedition("ok", new[] { "a", "a", null, "" }, true);
            Assert.Equal(new[] { "a:15" }, grants.Select(g => g.PlayerId + ":" + g.Xp));
            PlayerProgress a = engine.FindPlayer("a");
            // 15 XP passes the first cost of 10, and completion made that cell ready.
            Assert.True(a.PendingRewards.Single().Ready);

            engine.BeginExpedition("lost", 5, 5, false);
            engine.AddXp("b", 10, RewardSource.Combat);
            // A failed completion grants nothing but still readies the cells earned during it.
            Assert.Empty(engine.CompleteExpedition("lost", new[] { "a", "b" }, false));
            Assert.Equal(15, a.TotalXp);
            Assert.True(engine.FindPlayer("b").PendingRewards.Single().Ready);
            // A completed id can be neither completed nor begun again.
            Assert.Empty(engine.CompleteExpedition("lost", new[] { "a" }, true));
            Assert.False(engine.BeginExpedition("lost", 0, 0, false));
        }

        /// <summary>
        /// 5 and 5 give 4 x 5 + 5 + 1 = 26, and the special flag gives a flat 30. Six skulls or
        /// negative coins throw.
        /// </summary>
        [Theory]
        [InlineData(0, 0, false, 1)]
        [InlineData(3, 2, false, 15)]
        [InlineData(5, 5, false, 26)]
        [InlineData(0, 0, true, 30)]
        [InlineData(6, 0, false, -1)]
        [InlineData(0, -1, false, -1)]
        public void SurvivalXpByZoneRating(int skulls, int coins, bool special, int xp) {
            if (xp < 0) Assert.Throws<ArgumentOutOfRangeException>(() => ProgressionEngine.SurvivalXp(skulls, coins, special));
            else Assert.Equal(xp, ProgressionEngine.SurvivalXp(skulls, coins, special));
        }

        [Fact]
        public void PotionsGrantOnlyCatalogXp() {
            var engine = NewEngine();
            // 20 is a catalog amount and 3 is not; an unknown amount leaves the total unchanged.
            Assert.True(engine.GrantPotionXp("p", 20));
            Assert.Equal(20, engine.FindPlayer("p").TotalXp);
            Assert.Equal(2, engine.FindPlayer("p").Level);
            Assert.False(engine.GrantPotionXp("p", 3));
            Assert.Equal(20, engine.FindPlayer("p").TotalXp);
            // Every potion costs ten times its XP, and writing to the entry Find returns does not
            // change the catalog's price.
            Assert.All(PotionCatalog.All, potion => Assert.Equal(potion.Xp * 10, potion.Price));
            PotionCatalog.Find(5).Price = 1;
            Assert.Equal(50, PotionCatalog.Find(5).Price);
        }

        [Fact]
        public void MythicGiftOffersTwoCardsWithoutMalus() {
            var engine = NewEngine();
            engine.BeginExpedition("e1", 0, 0, false);
            FinishAndRelease(engine, "e1");
            // A host cell forced to Mythic: both cards are Mythic, with no malus and a positive
            // bonus, and the choice is taken like any other.
            Assert.True(engine.GrantHostCell("p", Rarity.Mythic, true));
            ChoiceSet choice = engine.GetNextChoice("p");
            Assert.Equal(2, choice.Options.Length);
            Assert.All(choice.Options, card => {
                Assert.Equal(Rarity.Mythic, card.Rarity);
                Assert.Equal(MalusTier.None, card.MalusTier);
                Assert.Equal("Aucun malus", PowerUpCatalog.MalusLabel(card.MalusTier));
                Assert.Equal(0, card.MalusAmount);
                Assert.True(card.BonusAmount > 0);
            });
            Assert.True(engine.ChoosePowerUp("p", choice.Id, 0));
        }

        [Fact]
        public void GiftWaitsForTheNextCompletedExpedition() {
            var engine = NewEngine();
            Assert.False(engine.GrantHostCell("p", (Rarity)9, true));
            Assert.True(engine.GrantHostCell("p", Rarity.Rare, true));
            // The gift starts unready. Beginning e1 ties it to that expedition, so it becomes
            // ready only with e1's completion and release.
            PendingReward gift = engine.FindPlayer("p").PendingRewards.Single();
            Assert.False(gift.Ready);
            engine.BeginExpedition("e1", 0, 0, false);
            Assert.Equal("e1", gift.ExpeditionId);
            FinishAndRelease(engine, "e1");
            Assert.True(gift.Ready);
            Assert.All(engine.GetNextChoice("p").Options, card => Assert.Equal(Rarity.Rare, card.Rarity));
        }

        [Fact]
        public void PendingCellsAreCappedAt4096() {
            var engine = NewEngine();
            // 4096 cells are accepted and the next is refused. A snapshot at the cap restores, but
            // one over it is rejected on restore.
            for (int i = 0; i < 4096; i++) Assert.True(engine.GrantHostCell("p", Rarity.Common, false));
            Assert.False(engine.GrantHostCell("p", Rarity.Common, false));
            ProgressionSnapshot snapshot = engine.GetSnapshot();
            NewEngine().Restore(snapshot);
            snapshot.Players[0].PendingRewards.Add(new PendingReward { GrantedLevel = 1, GiftId = "extra", ForcedRarity = 0 });
            Assert.Throws<ArgumentException>(() => NewEngine().Restore(snapshot));
        }

        /// <summary>
        /// The rows give the card's amounts under each policy: 0.5 and -2 for half bonus and double
        /// malus, 1 and -2 for the lower/higher policy, and no choice at all while deferred.
        /// </summary>
        [Theory]
        [InlineData(ShamePolicy.HalfBonusDoubleMalus, 0.5d, -2d)]
        [InlineData(ShamePolicy.LowerBonusHigherMalus, 1d, -2d)]
        [InlineData(ShamePolicy.DeferUntilReconnect, 0d, 0d)]
        public void DeathMakesTheExpeditionsCellsShameful(ShamePolicy policy, double bonus, double malus) {
            // Every draw is 0: a Common card, Health bonus, Strength malus.
            var engine = NewEngine(new QueueRandom(), policy);
            engine.BeginExpedition("e1", 0, 0, false);
            engine.AddXp("p", 10, RewardSource.Combat);
            // The cell from the first 10 XP existed before the death yet becomes shame too, as
            // does the level-3 cell from the 13 XP after it.
            engine.MarkPlayerDied("p");
            engine.AddXp("p", 13, RewardSource.Combat);
            Assert.All(engine.FindPlayer("p").PendingRewards, r => Assert.True(r.IsShame));
            FinishAndRelease(engine, "e1");
            ChoiceSet choice = engine.GetNextChoice("p");
            if (policy == ShamePolicy.DeferUntilReconnect) { Assert.Null(choice); return; }
            Assert.True(choice.IsShame);
            PowerUpOffer card = choice.Options[0];
            Assert.Equal(Stat.Health, card.BonusStat);
            Assert.Equal(Stat.Strength, card.MalusStat);
            Assert.Equal(bonus, card.BonusAmount);
            Assert.Equal(malus, card.MalusAmount);
        }

        [Fact]
        public void ResumedExpeditionCarriesPendingCells() {
            var engine = NewEngine();
            engine.BeginExpedition("e1", 1, 1, false);
            // Beginning the active id again returns false, while beginning another id throws.
            Assert.False(engine.BeginExpedition("e1", 1, 1, false));
            Assert.Throws<InvalidOperationException>(() => engine.BeginExpedition("e2", 1, 1, false));
            engine.AddXp("p", 10, RewardSource.Combat);
            // Resume makes e2 active with a new rating and moves the pending cell to it. After
            // that, completing e1 grants nothing and e2 stays active.
            Assert.True(engine.ResumeExpedition("e2", 2, 2, false));
            Assert.Equal("e2", engine.FindPlayer("p").PendingRewards.Single().ExpeditionId);
            Assert.False(engine.ResumeExpedition("e1", 2, 2, false));
            Assert.Empty(engine.CompleteExpedition("e1", new[] { "p" }, true));
            Assert.Equal("e2", engine.ActiveExpedition.Id);
            engine.CompleteExpedition("e2", new string[0], true);
            Assert.True(engine.FindPlayer("p").PendingRewards.Single().Ready);
            // e1 cannot be begun again after being resumed away, and skulls over 5 throw.
            Assert.False(engine.BeginExpedition("e1", 0, 0, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.BeginExpedition("e3", 6, 0, false));
        }

        /// <summary>
        /// Null, empty, whitespace only and 257 characters are all refused.
        /// </summary>
        public static IEnumerable<object[]> BadIds() {
            yield return new object[] { null };
            yield return new object[] { "" };
            yield return new object[] { "   " };
            yield return new object[] { new string('x', 257) };
        }

        [Theory]
        [MemberData(nameof(BadIds))]
        public void BadIdsAreRejected(string id) {
            var engine = NewEngine();
            Assert.Throws<ArgumentException>(() => engine.GetOrCreatePlayer(id, "n"));
            Assert.Throws<ArgumentException>(() => engine.GrantHostCell(id, Rarity.Common, false));
            Assert.Throws<ArgumentException>(() => engine.BeginExpedition(id, 0, 0, false));
            Assert.Throws<ArgumentException>(() => engine.ReleaseRewardsAfterTrainReturn(id));
            engine.BeginExpedition("e1", 0, 0, false);
            Assert.Throws<ArgumentException>(() => engine.RecordHit(id, "p", true));
            Assert.Throws<ArgumentException>(() => engine.RecordHit("m1", id, true));
            // None of the refused calls leaves a player in the engine.
            Assert.Null(engine.FindPlayer(id));
            Assert.Empty(engine.Players);
        }

        // Save with players, cells, a power-up, an active expedition and an encounter.
        static ProgressionEngine BusyEngine() {
            var engine = NewEngine();
            // a earns 30 in combat and 4 x 2 + 1 + 1 = 10 for the clear. That makes 40, enough for
            // level 4 with 0 left over, so three cells; b earns the 10 and one cell.
            engine.BeginExpedition("e1", 2, 1, false);
            engine.AddXp("a", 30, RewardSource.Combat);
            FinishAndRelease(engine, "e1", "a", "b");
            ChoiceSet choice = engine.GetNextChoice("a");
            // a answers the first choice and opens the second, so the snapshot holds an applied
            // power-up and an open choice.
            engine.ChoosePowerUp("a", choice.Id, 0);
            engine.GetNextChoice("a");
            // b also gets an Epic gift, e2 stays active, and b's hit on m1 leaves an encounter to
            // save.
            engine.GrantHostCell("b", Rarity.Epic, true);
            engine.BeginExpedition("e2", 0, 0, false);
            engine.RecordHit("m1", "b", true);
            // Called for an existing player, this sets the display name read back after restore.
            engine.GetOrCreatePlayer("b", "Bea");
            return engine;
        }

        /// <summary>
        /// No type names are written or read, and nesting is capped at 40 levels.
        /// </summary>
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 40 };

        [Fact]
        public void SnapshotRestoredThroughJsonGivesBackTheSamePlayers() {
            string saved = JsonConvert.SerializeObject(BusyEngine().GetSnapshot(), Formatting.Indented, Json);
            var restored = NewEngine();
            restored.Restore(JsonConvert.DeserializeObject<ProgressionSnapshot>(saved, Json));
            // Serialising the restored engine gives exactly the same text.
            Assert.Equal(saved, JsonConvert.SerializeObject(restored.GetSnapshot(), Formatting.Indented, Json));
            Assert.Equal("Bea", restored.FindPlayer("b").DisplayName);
            Assert.Equal("e2", restored.ActiveExpedition.Id);
            // Release state is not saved: the restored engine waits for a new train return.
            Assert.False(restored.RewardsReleased);
            // b's hit on m1 was recorded before the save, and the same hit returns false after
            // restore.
            Assert.False(restored.RecordHit("m1", "b", true));
        }

        /// <summary>
        /// Each case breaks one rule in an otherwise valid snapshot. Restore must throw and leave
        /// the engine's existing player in place, so a restore applies whole or not at all.
        /// </summary>
        [Theory]
        [InlineData("schema")]
        [InlineData("duplicate player")]
        [InlineData("xp over cost")]
        [InlineData("level cell at level 1")]
        [InlineData("two open choices")]
        [InlineData("absent participant")]
        [InlineData("active already completed")]
        [InlineData("same bonus and malus stat")]
        public void InvalidSavesAreRefusedAndChangeNothing(string fault) {
            ProgressionSnapshot snapshot = BusyEngine().GetSnapshot();
            PlayerProgress a = snapshot.Players[0];
            switch (fault) {
                case "schema": snapshot.SchemaVersion = 3; break;
                case "duplicate player": snapshot.Players.Add(a.Clone()); break;
                // XpInLevel equal to the cost should already have become a level-up.
                case "xp over cost": a.XpInLevel = a.XpRequired; break;
                case "level cell at level 1": a.PendingRewards.Add(new PendingReward { GrantedLevel = 1 }); break;
                case "two open choices": a.ReadyChoices.Add(a.ReadyChoices[0].Clone()); break;
                case "absent participant": snapshot.Encounters[0].Participants.Add("ghost"); break;
                case "active already completed": snapshot.CompletedExpeditionIds.Add("e2"); break;
                case "same bonus and malus stat": a.AppliedPowerUps[0].MalusStat = a.AppliedPowerUps[0].BonusStat; break;
            }
            var engine = NewEngine();
            engine.AddXp("kept", 5, RewardSource.Combat);
            Assert.Throws<ArgumentException>(() => engine.Restore(snapshot));
            Assert.Equal("kept", engine.Players.Single().PlayerId);
        }

        [Fact]
        public void SchemaOneSaveIsMigrated() {
            // Legacy raw stats: 3 and 4 are gone, 5 was speed and 6 item capacity.
            string legacy = @"{ 'SchemaVersion': 1, 'Players': [ { 'PlayerId': 'p', 'Level': 2, 'TotalXp': 10,
                'Stats': { 'Health': 120, 'RadiationCapacity': 3, 'Speed': 110 },
                'PendingRewards': [ { 'GrantedLevel': 2, 'Ready': true } ],
                'ReadyChoices': [ { 'Id': 'c', 'GrantedLevel': 2, 'Options': [
                    { 'Id': 'o1', 'BonusStat': 5, 'BonusAmount': 2, 'MalusStat': 0, 'MalusAmount': -1 },
                    { 'Id': 'o2', 'BonusStat': 4, 'BonusAmount': 2, 'MalusStat': 0, 'MalusAmount': -1 } ] } ],
                'AppliedPowerUps': [
                    { 'Id': 'a1', 'BonusStat': 3, 'BonusAmount': 1, 'MalusStat': 0, 'MalusAmount': -1 },
                    { 'Id': 'a2', 'BonusStat': 5, 'BonusAmount': 2.5, 'MalusStat': 6, 'MalusAmount': -1 } ] } ] }";
            var engine = NewEngine();
            engine.Restore(JsonConvert.DeserializeObject<ProgressionSnapshot>(legacy, Json));
            PlayerProgress player = engine.FindPlayer("p");
            // The legacy value of 3 for RadiationCapacity is not kept (it reads 100), Health keeps
            // 120, and the power-up on removed stat 3 is dropped.
            Assert.Equal(100, player.Stats.RadiationCapacity);
            Assert.Equal(120, player.Stats.Health);
            PowerUpOffer kept = player.AppliedPowerUps.Single();
            Assert.Equal("a2", kept.Id);
            Assert.Equal(Stat.Speed, kept.BonusStat);
            Assert.Equal(Stat.ItemCapacity, kept.MalusStat);
            // The open choice named a removed stat, so it is dropped and its cell rerolled.
            Assert.Empty(player.ReadyChoices);
            Assert.Single(player.PendingRewards);

            // The same save with a -1.5 malus on ItemCapacity is refused.
            var bad = JsonConvert.DeserializeObject<ProgressionSnapshot>(legacy.Replace("'BonusAmount': 2.5, 'MalusStat': 6, 'MalusAmount': -1", "'BonusAmount': 2.5, 'MalusStat': 6, 'MalusAmount': -1.5"), Json);
            Assert.Throws<ArgumentException>(() => NewEngine().Restore(bad));
        }

        [Fact]
        public void MilestoneLevelsForceLegendaryOrMythic() {
            // Level 10 draws 0 (Legendary) for the first card and 95 (Mythic) for the second.
            var generator = new PowerUpGenerator(new QueueRandom(0, 0, 0, 0, 95), new CoreOptions());
            PowerUpOffer[] pair = generator.GeneratePair(new StatBlock(), false, 10);
            Assert.Equal(new[] { Rarity.Legendary, Rarity.Mythic }, pair.Select(o => o.Rarity));
            // At level 9, draws of 0 give only Common cards, so no rarity is forced there.
            Assert.All(new PowerUpGenerator(new QueueRandom(), new CoreOptions()).GeneratePair(new StatBlock(), false, 9), o => Assert.Equal(Rarity.Common, o.Rarity));
            // Level 0 is out of range for the milestone check.
            Assert.Throws<ArgumentOutOfRangeException>(() => PowerUpGenerator.IsLegendaryMilestone(0));
        }

        /// <summary>
        /// Weights 95 and 5 send draws 0 to 94 to index 0 and 95 to 99 to index 1, and a zero
        /// weight gets no slice. An empty, all-zero or negative list throws ArgumentException, and
        /// a draw at or past the total throws InvalidOperationException.
        /// </summary>
        [Theory]
        [InlineData(new[] { 95, 5 }, 94, 0)]
        [InlineData(new[] { 95, 5 }, 95, 1)]
        [InlineData(new[] { 0, 3 }, 0, 1)]
        [InlineData(new int[0], 0, -1)]
        [InlineData(new[] { 0, 0 }, 0, -1)]
        [InlineData(new[] { 4, -1 }, 0, -1)]
        [InlineData(new[] { 4 }, 4, -2)]
        public void WeightedDrawGivesEachIndexItsSlice(int[] weights, int draw, int expected) {
            var generator = new PowerUpGenerator(new QueueRandom(draw), new CoreOptions());
            if (expected == -1) Assert.Throws<ArgumentException>(() => generator.DrawWeighted(weights));
            else if (expected == -2) Assert.Throws<InvalidOperationException>(() => generator.DrawWeighted(weights));
            else Assert.Equal(expected, generator.DrawWeighted(weights));
        }

        [Fact]
        public void ReturnedItemRewardsOnce() {
            var ledger = new ItemReturnLedger();
            // An item id is rewarded once, and 0 is refused.
            Assert.True(ledger.TryReward(5));
            Assert.False(ledger.TryReward(5));
            Assert.False(ledger.TryReward(0));
        }
    }
}
