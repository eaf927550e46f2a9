/*
 * Tracks each player's XP, levels and power-up rewards across a run of expeditions, and saves and
 * restores that state. XP from potions, kills and expedition survival goes through AddXp, which
 * levels players up and queues one pending reward per level gained, tagged with the active
 * expedition. CompleteExpedition marks that expedition's rewards ready.
 * ReleaseRewardsAfterTrainReturn then opens the reward window, GetNextChoice offers two power-ups,
 * and ChoosePowerUp applies one and uses up the reward. All methods share the player, encounter
 * and expedition fields, so the order begin, complete, release, choose decides what players can
 * claim.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core {
    public sealed class ProgressionEngine {
        /// <summary>
        /// Keyed by player id with ordinal comparison, so ids that differ only in case are separate
        /// players.
        /// </summary>
        private readonly Dictionary<string, PlayerProgress> players = new Dictionary<string, PlayerProgress>(StringComparer.Ordinal);
        /// <summary>
        /// Per-monster-instance hit and award state for the current expedition only; it is cleared
        /// whenever an expedition begins or is renamed by ResumeExpedition.
        /// </summary>
        private readonly Dictionary<string, EncounterState> encounters = new Dictionary<string, EncounterState>(StringComparer.Ordinal);
        /// <summary>
        /// Ids here can never be begun, resumed into or completed again.
        /// </summary>
        private readonly HashSet<string> completedExpeditions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Train-return transition ids already used by ReleaseRewardsAfterTrainReturn; only Restore
        /// empties this set.
        /// </summary>
        private readonly HashSet<string> releasedTrainReturns = new HashSet<string>(StringComparer.Ordinal);
        private readonly CoreOptions options;
        private readonly PowerUpGenerator generator;
        private ExpeditionState activeExpedition;
        /// <summary>
        /// Gate for GetNextChoice and ChoosePowerUp: a train return after an expedition sets it,
        /// and beginning or completing an expedition or restoring state resets it.
        /// </summary>
        private bool rewardsReleased;

        public ProgressionEngine() : this(new CoreOptions(), new SeededRandomSource()) {}

        public ProgressionEngine(CoreOptions options, IRandomSource random) {
            if (options == null) throw new ArgumentNullException("options");
            this.options = options;
            generator = new PowerUpGenerator(random, options);
        }

        /// <summary>
        /// Returns the live player objects, not copies; GetSnapshot gives cloned state.
        /// </summary>
        public IEnumerable<PlayerProgress> Players { get { return players.Values; } }
        public ExpeditionState ActiveExpedition { get { return activeExpedition; } }
        public bool RewardsReleased { get { return rewardsReleased; } }
        public CoreOptions Options { get { return options; } }

        /// <summary>
        /// Rejects null, empty and whitespace-only ids and ids longer than 256 characters; used for
        /// player, expedition, monster, transition and saved ids.
        /// </summary>
        private static void RequireId(string id, string argument) {
            if (string.IsNullOrEmpty(id) || id.Trim().Length == 0 || id.Length > 256) throw new ArgumentException("A nonempty, bounded identity is required.", argument);
        }

        public PlayerProgress FindPlayer(string playerId) {
            PlayerProgress player;
            // Looks up without creating, so an unknown or null id gives null instead of throwing.
            return playerId != null && players.TryGetValue(playerId, out player) ? player : null;
        }

        public PlayerProgress GetOrCreatePlayer(string playerId, string displayName) {
            RequireId(playerId, "playerId");
            PlayerProgress player;
            // A new player's display name falls back to the id. An existing player's name changes
            // only when a nonempty name is given, so internal callers passing null never erase it.
            if (!players.TryGetValue(playerId, out player)) {
                player = new PlayerProgress { PlayerId = playerId, DisplayName = displayName ?? playerId };
                players.Add(playerId, player);
            } else if (!string.IsNullOrEmpty(displayName)) player.DisplayName = displayName;
            return player;
        }

        public int AddXp(string playerId, long amount, RewardSource source) {
            // Negative amounts throw before the player is created; a zero amount still creates the
            // player but changes nothing else.
            if (amount < 0) throw new ArgumentOutOfRangeException("amount");
            PlayerProgress player = GetOrCreatePlayer(playerId, null);
            if (amount == 0) return 0;
            player.TotalXp = LevelCurve.SaturatingAdd(player.TotalXp, amount);
            player.XpInLevel = LevelCurve.SaturatingAdd(player.XpInLevel, amount);
            int gained = 0;
            // Each pass pays off the current level's cost and queues one reward for the new level.
            // For example, if levels 1 and 2 cost 10 and 20, adding 35 at level 1 with 0 banked
            // leaves 25 and then 5, ending at level 3 with rewards for levels 2 and 3. The
            // int.MaxValue check keeps Level from overflowing.
            while (player.Level < int.MaxValue && player.XpInLevel >= LevelCurve.CostForLevel(player.Level)) {
                player.XpInLevel -= LevelCurve.CostForLevel(player.Level);
                player.Level++;
                gained++;
                // The reward is tagged with the active expedition, or empty outside one, and
                // starts unready. CompleteExpedition later readies the matching tag, and the next
                // BeginExpedition adopts an untagged reward. Players already dead in the
                // expedition get a shame reward.
                player.PendingRewards.Add(new PendingReward {
                    GrantedLevel = player.Level,
                    ExpeditionId = activeExpedition == null ? "" : activeExpedition.Id,
                    IsShame = activeExpedition != null && activeExpedition.DeadPlayers.Contains(playerId),
                    Ready = false
                });
            }
            return gained;
        }

        public bool GrantPotionXp(string playerId, int potionXp) {
            // The XP amount itself is the catalog key; amounts PotionCatalog does not list grant
            // nothing and return false.
            if (PotionCatalog.Find(potionXp) == null) return false;
            AddXp(playerId, potionXp, RewardSource.Potion);
            return true;
        }

        public bool GrantHostCell(string playerId, Rarity rarity, bool readyNow) {
            RequireId(playerId, "playerId");
            // An undefined rarity returns false instead of throwing, and so does a player at the
            // caps of 4096 pending rewards or 100000 applied plus pending.
            if (!Enum.IsDefined(typeof(Rarity), rarity)) return false;
            PlayerProgress player = GetOrCreatePlayer(playerId, null);
            if (player.PendingRewards.Count >= 4096 ||
                player.AppliedPowerUps.Count + player.PendingRewards.Count >= 100000) return false;
            // GiftId marks a host gift, which GetNextChoice serves at a fixed rarity instead of as
            // a level-based pair; GrantedLevel is only the current level. The gift is ready at
            // once only between a train return and the next expedition. Otherwise it waits for
            // CompleteExpedition on its tag, or, when untagged, for the next BeginExpedition to
            // adopt it.
            player.PendingRewards.Add(new PendingReward {
                GrantedLevel = player.Level,
                GiftId = System.Guid.NewGuid().ToString("N"),
                ForcedRarity = (int)rarity,
                ExpeditionId = activeExpedition == null ? "" : activeExpedition.Id,
                IsShame = activeExpedition != null && activeExpedition.DeadPlayers.Contains(playerId),
                Ready = readyNow && activeExpedition == null && rewardsReleased
            });
            return true;
        }

        public bool BeginExpedition(string expeditionId, int skulls, int coins, bool special) {
            RequireId(expeditionId, "expeditionId");
            // A completed id returns false, and re-beginning the active id returns false, but a
            // different id while one is active throws.
            if (completedExpeditions.Contains(expeditionId)) return false;
            if (activeExpedition != null) {
                if (activeExpedition.Id == expeditionId) return false;
                throw new InvalidOperationException("The active expedition must finish before starting another.");
            }
            // Ratings are checked after the duplicate checks, so a repeated id returns false even
            // when its ratings are out of range.
            if (skulls < 0 || skulls > 5) throw new ArgumentOutOfRangeException("skulls");
            if (coins < 0 || coins > 5) throw new ArgumentOutOfRangeException("coins");
            activeExpedition = new ExpeditionState { Id = expeditionId, Skulls = skulls, Coins = coins, IsSpecial = special };
            // Starting an expedition closes the reward window and drops all combat state from the
            // previous one.
            rewardsReleased = false;
            encounters.Clear();
            // Unready rewards earned between expeditions carry an empty tag; adopting them here
            // lets this expedition's completion make them ready.
            foreach (PlayerProgress player in players.Values) {
                foreach (PendingReward pending in player.PendingRewards) {
                    if (!pending.Ready && string.IsNullOrEmpty(pending.ExpeditionId)) pending.ExpeditionId = expeditionId;
                }
            }
            return true;
        }

        public void MarkPlayerDied(string playerId) {
            // The player is created even when no expedition is active, but a death is only
            // recorded during one.
            PlayerProgress player = GetOrCreatePlayer(playerId, null);
            if (activeExpedition == null) return;
            if (!activeExpedition.DeadPlayers.Contains(playerId)) activeExpedition.DeadPlayers.Add(playerId);
            // Rewards already queued in this expedition become shame rewards; later ones get the
            // flag from DeadPlayers in AddXp and GrantHostCell.
            foreach (PendingReward pending in player.PendingRewards) {
                if (!pending.Ready && pending.ExpeditionId == activeExpedition.Id) pending.IsShame = true;
            }
        }

        public bool ResumeExpedition(string expeditionId, int skulls, int coins, bool special) {
            RequireId(expeditionId, "expeditionId");
            // Called only to validate the ratings, so out-of-range values throw before any state
            // changes.
            SurvivalXp(skulls, coins, special);
            // With no expedition active, this acts as a plain begin.
            if (activeExpedition == null) return BeginExpedition(expeditionId, skulls, coins, special);
            if (activeExpedition.Id == expeditionId || completedExpeditions.Contains(expeditionId)) return false;

            // Otherwise the active expedition is renamed in place. Rewards and ready choices with
            // the old tag are retagged, so they still match each other and become ready when the
            // new id completes. Dead players carry over, combat state resets, and the old id is
            // marked completed so it cannot be begun again.
            string previousId = activeExpedition.Id;
            foreach (PlayerProgress player in players.Values) {
                foreach (PendingReward pending in player.PendingRewards) {
                    if (pending.ExpeditionId == previousId) pending.ExpeditionId = expeditionId;
                }
                foreach (ChoiceSet choice in player.ReadyChoices) {
                    if (choice.ExpeditionId == previousId) choice.ExpeditionId = expeditionId;
                }
            }
            activeExpedition.Id = expeditionId;
            activeExpedition.Skulls = skulls;
            activeExpedition.Coins = coins;
            activeExpedition.IsSpecial = special;
            encounters.Clear();
            completedExpeditions.Add(previousId);
            return true;
        }

        /// <summary>
        /// A pure formula, also used elsewhere to validate ratings. A normal expedition gives 4 per
        /// skull, plus the coins, plus 1: 3 skulls and 2 coins give 15, and the range runs from 1
        /// at (0,0) to 26 at (5,5). Special expeditions give 30.
        /// </summary>
        public static int SurvivalXp(int skulls, int coins, bool special) {
            if (skulls < 0 || skulls > 5 || coins < 0 || coins > 5) {
                throw new ArgumentOutOfRangeException("Zone ratings must be between zero and five.");
            }
            return special ? 30 : checked(4 * skulls + coins + 1);
        }

        public List<XpGrant> CompleteExpedition(string expeditionId, IEnumerable<string> livingPlayerIds, bool succeeded = true) {
            List<XpGrant> grants = new List<XpGrant>();
            // A missing, mismatched or already completed id is a no-op that returns an empty list.
            if (activeExpedition == null || activeExpedition.Id != expeditionId || completedExpeditions.Contains(expeditionId)) return grants;
            HashSet<string> living = new HashSet<string>(StringComparer.Ordinal);
            // Ids are deduplicated, so a player listed twice gets survival XP once. Null and empty
            // ids are skipped, and a failed expedition gives no survival XP.
            if (succeeded && livingPlayerIds != null) foreach (string id in livingPlayerIds) if (!string.IsNullOrEmpty(id)) living.Add(id);
            // Survival XP is granted while the expedition is still active, so any level-ups it
            // causes are tagged with this expedition and readied by the loop below.
            int survivalXp = SurvivalXp(activeExpedition.Skulls, activeExpedition.Coins, activeExpedition.IsSpecial);
            foreach (string playerId in living) {
                AddXp(playerId, survivalXp, RewardSource.Survival);
                grants.Add(new XpGrant { PlayerId = playerId, Xp = survivalXp });
            }
            // Every reward tagged with this expedition becomes ready, shame rewards included; none
            // can be claimed until a train return sets rewardsReleased.
            foreach (PlayerProgress player in players.Values) {
                foreach (PendingReward pending in player.PendingRewards) {
                    if (pending.ExpeditionId == expeditionId) pending.Ready = true;
                }
            }
            completedExpeditions.Add(expeditionId);
            activeExpedition = null;
            rewardsReleased = false;
            return grants;
        }

        /// <summary>
        /// Opens the reward window once per return. It fails during an expedition, for a transition
        /// id seen before, or when the window is already open. The id is recorded before the open
        /// check, so a transition that arrives while the window is open is still used up.
        /// </summary>
        public bool ReleaseRewardsAfterTrainReturn(string transitionId) {
            RequireId(transitionId, "transitionId");
            if (activeExpedition != null) return false;
            if (!releasedTrainReturns.Add(transitionId)) return false;
            if (rewardsReleased) return false;
            rewardsReleased = true;
            return true;
        }

        public bool RecordHit(string monsterInstanceId, string playerId, bool meaningfulHit) {
            // Returns true only for a player's first meaningful hit on a monster instance not yet
            // awarded; the monster id is validated only after the early exits.
            if (!meaningfulHit || activeExpedition == null) return false;
            RequireId(monsterInstanceId, "monsterInstanceId");
            GetOrCreatePlayer(playerId, null);
            EncounterState encounter;
            if (!encounters.TryGetValue(monsterInstanceId, out encounter)) {
                encounter = new EncounterState { MonsterId = monsterInstanceId };
                encounters.Add(monsterInstanceId, encounter);
            }
            if (encounter.Awarded || encounter.Participants.Contains(playerId)) return false;
            encounter.Participants.Add(playerId);
            return true;
        }

        public List<XpGrant> AwardKill(string monsterInstanceId, int masterId, string monsterName, string killerId) {
            List<XpGrant> grants = new List<XpGrant>();
            // With no expedition, a monster worth 0 XP or no killer, nothing is awarded and no
            // encounter is created.
            if (activeExpedition == null) return grants;
            RequireId(monsterInstanceId, "monsterInstanceId");
            int xp = EnemyCatalog.GetXp(masterId, monsterName);
            if (xp == 0 || string.IsNullOrEmpty(killerId)) return grants;
            EncounterState encounter;
            if (!encounters.TryGetValue(monsterInstanceId, out encounter)) {
                encounter = new EncounterState { MonsterId = monsterInstanceId };
                encounters.Add(monsterInstanceId, encounter);
            }
            // Each monster instance pays out once: Awarded is set before XP is applied, so a
            // repeated kill report returns an empty list. The shares come from CombatShares.Split
            // over the recorded participants and the killer.
            if (encounter.Awarded) return grants;
            List<XpGrant> split = CombatShares.Split(xp, encounter.Participants, killerId);
            encounter.Awarded = true;
            foreach (XpGrant grant in split) AddXp(grant.PlayerId, grant.Xp, RewardSource.Combat);
            return split;
        }

        public ChoiceSet GetNextChoice(string playerId) {
            if (!rewardsReleased) return null;
            PlayerProgress player = FindPlayer(playerId);
            if (player == null) return null;
            // At most one choice is outstanding per player; an existing one is returned again
            // unchanged, so repeated calls do not reroll.
            if (player.ReadyChoices.Count != 0) return player.ReadyChoices[0];
            PendingReward reward = null;
            // Only the first ready reward is considered; if it is a shame reward under
            // DeferUntilReconnect, no choice is made even when later rewards are ready.
            foreach (PendingReward candidate in player.PendingRewards) if (candidate.Ready) { reward = candidate; break; }
            if (reward == null || (reward.IsShame && options.ShamePolicy == ShamePolicy.DeferUntilReconnect)) return null;
            // Level rewards get a pair generated from the player's stats and granted level, and
            // host gifts get a pair at their forced rarity. The choice copies the reward's level,
            // tag and gift id so MatchesReward can find the reward again.
            ChoiceSet choice = new ChoiceSet {
                Id = Guid.NewGuid().ToString("N"),
                GrantedLevel = reward.GrantedLevel,
                ExpeditionId = reward.ExpeditionId,
                GiftId = reward.GiftId,
                IsShame = reward.IsShame,
                Options = string.IsNullOrEmpty(reward.GiftId)
                    ? generator.GeneratePair(player.Stats, reward.IsShame, reward.GrantedLevel)
                    : generator.GeneratePairForRarity(player.Stats, reward.IsShame, (Rarity)reward.ForcedRarity)
            };
            player.ReadyChoices.Add(choice);
            return choice;
        }

        public bool ChoosePowerUp(string playerId, string choiceId, int optionIndex) {
            PowerUpOffer applied;
            return ChoosePowerUp(playerId, choiceId, optionIndex, out applied);
        }

        public bool ChoosePowerUp(string playerId, string choiceId, int optionIndex, out PowerUpOffer applied) {
            applied = null;
            if (!rewardsReleased) return false;
            PlayerProgress player = FindPlayer(playerId);
            // Only the head choice can be answered, with optionIndex 0 or 1, and a player with
            // 100000 applied power-ups cannot choose.
            if (player == null || player.ReadyChoices.Count == 0 || player.AppliedPowerUps.Count >= 100000 || optionIndex < 0 || optionIndex > 1) return false;
            ChoiceSet choice = player.ReadyChoices[0];
            if (choice.Id != choiceId || choice.Options == null || choice.Options.Length != 2) return false;
            PendingReward pendingMatch = null;
            // The reward must still be pending and ready; without it the choice stays in place and
            // false is returned.
            foreach (PendingReward candidate in player.PendingRewards) if (MatchesReward(candidate, choice)) { pendingMatch = candidate; break; }
            if (pendingMatch == null) return false;
            PowerUpOffer selected = choice.Options[optionIndex];
            // An offer must raise one stat and lower a different one.
            if (selected.BonusStat == selected.MalusStat || selected.BonusAmount < 0 || selected.MalusAmount > 0) return false;
            // The applied copy records the deltas StatRules.EffectiveDelta returns for the current
            // stats, not the offered amounts. The history gets its own clone, separate from the
            // one handed back through applied.
            applied = selected.Clone();
            applied.BonusAmount = StatRules.EffectiveDelta(player.Stats, selected.BonusStat, selected.BonusAmount);
            applied.MalusAmount = StatRules.EffectiveDelta(player.Stats, selected.MalusStat, selected.MalusAmount);
            player.Stats.Set(selected.BonusStat, player.Stats.Get(selected.BonusStat) + applied.BonusAmount);
            player.Stats.Set(selected.MalusStat, player.Stats.Get(selected.MalusStat) + applied.MalusAmount);
            player.AppliedPowerUps.Add(applied.Clone());
            // The reward and its choice are removed together, so the next GetNextChoice moves on
            // to the next ready reward.
            player.PendingRewards.Remove(pendingMatch);
            player.ReadyChoices.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Finds the reward behind a choice by level, tag and gift id, treating null and empty gift
        /// ids as equal. ValidatePlayer keeps level rewards unique per level and gifts unique per
        /// id, so at most one reward matches.
        /// </summary>
        private static bool MatchesReward(PendingReward reward, ChoiceSet choice) {
            return reward.Ready && reward.GrantedLevel == choice.GrantedLevel &&
                reward.ExpeditionId == choice.ExpeditionId &&
                    string.Equals(reward.GiftId ?? "", choice.GiftId ?? "", StringComparison.Ordinal);
        }

        public ProgressionSnapshot GetSnapshot() {
            ProgressionSnapshot snapshot = new ProgressionSnapshot {
                ActiveExpedition = activeExpedition == null ? null : activeExpedition.Clone(),
                CompletedExpeditionIds = new List<string>(completedExpeditions)
            };
            foreach (PlayerProgress player in players.Values) snapshot.Players.Add(player.Clone());
            // Players are sorted by ordinal id so snapshot order does not depend on dictionary
            // order; encounters keep dictionary order.
            snapshot.Players.Sort(delegate (PlayerProgress a, PlayerProgress b) { return StringComparer.Ordinal.Compare(a.PlayerId, b.PlayerId); });
            foreach (EncounterState encounter in encounters.Values) snapshot.Encounters.Add(encounter.Clone());
            return snapshot;
        }

        public void Restore(ProgressionSnapshot snapshot) {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Versions 1 and 2 are accepted, and version 1 is migrated as legacy; more than 4096
            // players is rejected.
            if ((snapshot.SchemaVersion != 1 && snapshot.SchemaVersion != 2) || snapshot.Players == null ||
                snapshot.Players.Count > 4096) {
                throw new ArgumentException("Unsupported or invalid progression snapshot.");
            }
            bool legacy = snapshot.SchemaVersion == 1;

            // Everything is built in temporaries first, and live fields are replaced only after
            // all checks pass, so a snapshot that throws leaves the engine unchanged.
            Dictionary<string, PlayerProgress> restoredPlayers = new Dictionary<string, PlayerProgress>(StringComparer.Ordinal);
            foreach (PlayerProgress source in snapshot.Players) {
                // Each player is validated before cloning, under legacy rules when needed; stats
                // are clamped after migration.
                ValidatePlayer(source, legacy);
                if (restoredPlayers.ContainsKey(source.PlayerId)) throw new ArgumentException("Duplicate player identity in save.");
                PlayerProgress copy = source.Clone();
                if (legacy) MigrateLegacyStats(copy);
                copy.Stats.ClampAll();
                restoredPlayers.Add(copy.PlayerId, copy);
            }
            ExpeditionState restoredExpedition = snapshot.ActiveExpedition == null ? null : snapshot.ActiveExpedition.Clone();
            if (restoredExpedition != null) {
                RequireId(restoredExpedition.Id, "activeExpedition.Id");
                // Called for its range check on the ratings; the XP value is discarded.
                SurvivalXp(restoredExpedition.Skulls, restoredExpedition.Coins, restoredExpedition.IsSpecial);
            }
            Dictionary<string, EncounterState> restoredEncounters = new Dictionary<string, EncounterState>(StringComparer.Ordinal);
            if (snapshot.Encounters != null) foreach (EncounterState source in snapshot.Encounters) {
                if (source == null || source.Participants == null) throw new ArgumentException("Invalid encounter.");
                RequireId(source.MonsterId, "monsterId");
                EncounterState copy = source.Clone();
                foreach (string participant in copy.Participants) {
                    RequireId(participant, "participantId");
                    // Participants must be players in the same save; duplicates are then
                    // collapsed.
                    if (!restoredPlayers.ContainsKey(participant)) throw new ArgumentException("Encounter participant is absent from save.");
                }
                copy.Participants = new List<string>(new HashSet<string>(copy.Participants, StringComparer.Ordinal));
                if (restoredEncounters.ContainsKey(copy.MonsterId)) throw new ArgumentException("Duplicate monster identity.");
                restoredEncounters.Add(copy.MonsterId, copy);
            }
            HashSet<string> restoredCompletedExpeditions = new HashSet<string>(StringComparer.Ordinal);
            if (snapshot.CompletedExpeditionIds != null) {
                foreach (string id in snapshot.CompletedExpeditionIds) {
                    RequireId(id, "completedExpeditionId");
                    restoredCompletedExpeditions.Add(id);
                }
            }
            // An id cannot be both active and completed.
            if (restoredExpedition != null && restoredCompletedExpeditions.Contains(restoredExpedition.Id)) {
                throw new ArgumentException("Active expedition was already completed.");
            }

            players.Clear();
            foreach (KeyValuePair<string, PlayerProgress> pair in restoredPlayers) players.Add(pair.Key, pair.Value);
            encounters.Clear();
            foreach (KeyValuePair<string, EncounterState> pair in restoredEncounters) encounters.Add(pair.Key, pair.Value);
            completedExpeditions.Clear();
            foreach (string id in restoredCompletedExpeditions) completedExpeditions.Add(id);
            activeExpedition = restoredExpedition;
            // A restored engine starts with the reward window closed and no transitions used, so a
            // train return is needed before choices resume.
            rewardsReleased = false;
            releasedTrainReturns.Clear();
        }

        /// <summary>
        /// Brings a version 1 player to current stat numbering. RadiationCapacity, which legacy
        /// validation skips, is set to 100; applied power-ups with raw stat values 3 or 4 are
        /// dropped and the rest remapped. If any ready-choice option has such a value, all ready
        /// choices are discarded, so the still-pending reward yields a fresh choice; otherwise
        /// their options are remapped.
        /// </summary>
        private static void MigrateLegacyStats(PlayerProgress player) {
            player.Stats.RadiationCapacity = 100;
            player.AppliedPowerUps.RemoveAll(HasLegacyJump);
            foreach (PowerUpOffer applied in player.AppliedPowerUps) {
                RemapLegacyOffer(applied);
            }
            bool needsRerolls = false;
            foreach (ChoiceSet choice in player.ReadyChoices) {
                foreach (PowerUpOffer option in choice.Options) {
                    if (HasLegacyJump(option)) needsRerolls = true;
                }
            }
            if (needsRerolls) {
                player.ReadyChoices.Clear();
            } else foreach (ChoiceSet choice in player.ReadyChoices) {
                foreach (PowerUpOffer option in choice.Options) {
                    RemapLegacyOffer(option);
                }
            }
        }

        /// <summary>
        /// Checks both sides of an offer for the raw legacy values 3 and 4.
        /// </summary>
        private static bool HasLegacyJump(PowerUpOffer offer) {
            int bonus = (int)offer.BonusStat, malus = (int)offer.MalusStat;
            return bonus == 3 || bonus == 4 || malus == 3 || malus == 4;
        }

        private static void RemapLegacyOffer(PowerUpOffer offer) {
            offer.BonusStat = MapLegacyStat(offer.BonusStat);
            offer.MalusStat = MapLegacyStat(offer.MalusStat);
        }

        /// <summary>
        /// Raw 6 becomes ItemCapacity and raw 5 becomes Speed; every other value keeps its number.
        /// Offers with 3 or 4 are removed before remapping.
        /// </summary>
        private static Stat MapLegacyStat(Stat stat) {
            switch ((int)stat) {
                case 6: return Stat.ItemCapacity;
                case 5: return Stat.Speed;
                default: return stat;
            }
        }

        /// <summary>
        /// Legacy saves allow raw values 0 to 6 whether or not the current enum defines them;
        /// current saves need a defined Stat.
        /// </summary>
        private static bool IsValidStat(Stat stat, bool legacy) {
            if (!legacy) return Enum.IsDefined(typeof(Stat), stat);
            return (int)stat >= 0 && (int)stat <= 6;
        }

        /// <summary>
        /// Discrete stats must hold whole amounts; in legacy saves only RadiationCapacity and raw
        /// value 6 count as discrete.
        /// </summary>
        private static bool IsDiscreteStat(Stat stat, bool legacy) {
            if (!legacy) return !StatRules.IsPercentage(stat);
            return stat == Stat.RadiationCapacity || (int)stat == 6;
        }

        /// <summary>
        /// Rejects null offers, undefined enums, empty ids, same-stat offers, NaN or infinite
        /// amounts and wrong signs. A discrete stat must also get a whole amount, so a bonus of 2.5
        /// on one fails.
        /// </summary>
        private static void ValidateOffer(PowerUpOffer offer, bool legacy) {
            if (offer == null || !IsValidStat(offer.BonusStat, legacy) || !IsValidStat(offer.MalusStat, legacy) ||
                !Enum.IsDefined(typeof(Rarity), offer.Rarity) || !Enum.IsDefined(typeof(MalusTier), offer.MalusTier) ||
                string.IsNullOrEmpty(offer.Id) || offer.BonusStat == offer.MalusStat ||
                double.IsNaN(offer.BonusAmount) || double.IsNaN(offer.MalusAmount) ||
                double.IsInfinity(offer.BonusAmount) || double.IsInfinity(offer.MalusAmount) ||
                offer.BonusAmount < 0 || offer.MalusAmount > 0) throw new ArgumentException("Invalid power-up in save.");
            if ((IsDiscreteStat(offer.BonusStat, legacy) && offer.BonusAmount != Math.Floor(offer.BonusAmount)) ||
                (IsDiscreteStat(offer.MalusStat, legacy) && offer.MalusAmount != Math.Floor(offer.MalusAmount))) {
                throw new ArgumentException("Fractional discrete stat in save.");
            }
        }

        private static void ValidatePlayer(PlayerProgress player, bool legacy) {
            if (player == null) throw new ArgumentException("Null player in save.");
            RequireId(player.PlayerId, "playerId");
            // XpInLevel must stay below the current level's cost, as AddXp leaves it. At most one
            // ready choice is allowed, as GetNextChoice keeps it.
            if (player.Level < 1 || player.TotalXp < 0 || player.XpInLevel < 0 || player.XpInLevel >= LevelCurve.CostForLevel(player.Level) ||
                player.Stats == null || player.PendingRewards == null || player.ReadyChoices == null || player.AppliedPowerUps == null ||
                player.ReadyChoices.Count > 1 || player.PendingRewards.Count > 4096 || player.AppliedPowerUps.Count > 100000) throw new ArgumentException("Invalid player progression in save.");
            foreach (Stat stat in StatRules.All) {
                // Legacy RadiationCapacity is skipped because migration overwrites it.
                if (legacy && stat == Stat.RadiationCapacity) continue;
                if (double.IsNaN(player.Stats.Get(stat)) || double.IsInfinity(player.Stats.Get(stat))) throw new ArgumentException("Invalid stat.");
            }
            HashSet<int> checkpoints = new HashSet<int>();
            HashSet<string> giftIds = new HashSet<string>(StringComparer.Ordinal);
            // Level rewards, with no gift id, must start at level 2, the first level AddXp grants,
            // must carry ForcedRarity -1, and may appear once per level. Host gifts need a unique
            // nonblank id of at most 256 characters and a defined rarity.
            foreach (PendingReward pending in player.PendingRewards) {
                if (pending == null || pending.GrantedLevel > player.Level) throw new ArgumentException("Invalid pending level reward.");
                if (string.IsNullOrEmpty(pending.GiftId)) {
                    if (pending.GrantedLevel < 2 || pending.ForcedRarity != -1 || !checkpoints.Add(pending.GrantedLevel)) throw new ArgumentException("Invalid pending level reward.");
                } else if (pending.GrantedLevel < 1 || pending.GiftId.Trim().Length == 0 || pending.GiftId.Length > 256 ||
                           !giftIds.Add(pending.GiftId) || !Enum.IsDefined(typeof(Rarity), pending.ForcedRarity)) {
                    throw new ArgumentException("Invalid pending host gift.");
                }
            }
            foreach (PowerUpOffer offer in player.AppliedPowerUps) ValidateOffer(offer, legacy);
            foreach (ChoiceSet choice in player.ReadyChoices) {
                // Each saved choice needs two options and a matching pending reward. For a host
                // gift, every option must have the gift's rarity and the same shame flag as the
                // choice and the reward.
                if (choice == null || string.IsNullOrEmpty(choice.Id) || choice.Options == null || choice.Options.Length != 2) throw new ArgumentException("Invalid choice in save.");
                PendingReward reward = null;
                foreach (PendingReward candidate in player.PendingRewards) {
                    if (MatchesReward(candidate, choice)) { reward = candidate; break; }
                }
                if (reward == null) throw new ArgumentException("Choice has no corresponding level reward.");
                foreach (PowerUpOffer offer in choice.Options) {
                    ValidateOffer(offer, legacy);
                    if (!string.IsNullOrEmpty(reward.GiftId) && ((int)offer.Rarity != reward.ForcedRarity || choice.IsShame != reward.IsShame || offer.IsShame != choice.IsShame)) {
                        throw new ArgumentException("Host gift choice does not match its reward.");
                    }
                }
            }
        }
    }
}
