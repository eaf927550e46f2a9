/*
 * Exercises the survival round engine and the map rasterizer. SurvivalEngine is driven in its call
 * order: PrepareTeams picks and arms hunters, and BeginPrepared starts a round tagged with a
 * token. WorldReady and then EquipmentReady move the round from Loading to Playing and fix the
 * deadline, and Observe takes the connected and living ids and decides the winner. Calls carrying
 * another token are ignored. SurvivalMapRaster is given triangles and stepped in budgeted slices
 * until Complete. Its floors are read back as base64 bitmaps over a grid of up to 128 cells per
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimesisPowerUps.Core;
using Xunit;

namespace MimesisPowerUps.Tests {
    public class SurvivalTests {
        static List<SurvivalMember> Roster(int count) {
            // Ids run p1..pN and names P1..PN, in roster order, so index i holds p(i+1).
            return Enumerable.Range(1, count).Select(i => new SurvivalMember { Id = "p" + i, Name = "P" + i }).ToList();
        }

        static List<string> Hunters(IEnumerable<SurvivalMember> members) { return members.Where(m => m.IsHunter).Select(m => m.Id).ToList(); }

        /// <summary>
        /// RemoveEmptyEntries turns the empty string into an empty array, which the tests use to
        /// mean nobody connected or nobody living.
        /// </summary>
        static string[] Ids(string list) { return list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }

        // Hunter "h" against object "o", started at 100, so the deadline is 1000.
        static SurvivalEngine StartedRound(bool play = true) {
            var engine = new SurvivalEngine(1);
            var roster = new List<SurvivalMember> { new SurvivalMember { Id = "h" }, new SurvivalMember { Id = "o" } };
            // The hunter is forced to "h", so "o" is the only object. The round token is "r1" and
            // it starts loading at time 40.
            engine.BeginPrepared(1, 1, engine.PrepareTeams(roster, false, new[] { "h" }, false), false, "r1", 40);
            // With play false the round stays in Loading, for tests that check what Observe counts
            // before play begins.
            if (play) { engine.WorldReady("r1"); engine.EquipmentReady("r1", 100); }
            return engine;
        }

        [Theory]
        [InlineData(2, 1)]
        [InlineData(6, 1)]
        [InlineData(7, 2)]
        [InlineData(10, 2)]
        [InlineData(11, 3)]
        [InlineData(18, 3)]
        [InlineData(1, 0)]
        [InlineData(19, 0)]
        public void HunterCountFollowsPlayerCount(int players, int hunters) {
            // From the data, 2 to 6 players give 1 hunter, 7 to 10 give 2 and 11 to 18 give 3.
            // Counts outside 2..18 throw.
            if (hunters == 0) Assert.Throws<ArgumentOutOfRangeException>(() => SurvivalEngine.HunterCount(players));
            else Assert.Equal(hunters, SurvivalEngine.HunterCount(players));
        }

        [Fact]
        public void RoundRunsFromTeamsToDeadline() {
            var engine = new SurvivalEngine(42);
            // With the random pick and seed 42, 7 players yield 2 hunters.
            List<SurvivalMember> teams = engine.PrepareTeams(Roster(7), true, null, false);
            List<string> hunters = Hunters(teams);
            Assert.Equal(2, hunters.Count);
            // Exactly the hunters carry a shotgun, and no object does.
            Assert.All(teams, m => Assert.Equal(m.IsHunter, m.HasShotgun));
            // A new engine with the same seed and roster picks the same hunters, so the random
            // pick can be reproduced from the seed.
            Assert.Equal(hunters, Hunters(new SurvivalEngine(42).PrepareTeams(Roster(7), true, null, false)));

            engine.BeginPrepared(1, 2, teams, false, "r1", 40);
            Assert.Equal(SurvivalPhase.Loading, engine.Phase);
            // While loading the clock has not started, so the full duration remains even at time
            // 40.
            Assert.Equal(SurvivalEngine.DurationSeconds, engine.SecondsRemaining(40));
            // A token other than the current round's is ignored and returns false.
            Assert.False(engine.WorldReady("old"));
            Assert.True(engine.WorldReady("r1"));
            // A NaN start time is refused, so the equipment step must be repeated with a real
            // time.
            Assert.False(engine.EquipmentReady("r1", double.NaN));
            Assert.True(engine.EquipmentReady("r1", 100));
            Assert.Equal(SurvivalPhase.Playing, engine.Phase);
            // Play began at 100, so the deadline is 100 + DurationSeconds = 1000. At 999.2 there
            // are 0.8 s left, which is counted up to 1.
            Assert.Equal(1, engine.SecondsRemaining(999.2));
            // A hunter's visible team is the hunter list, in the same order.
            Assert.Equal(hunters, engine.VisibleTeam(hunters[0]).Select(m => m.Id));

            List<string> ids = teams.Select(m => m.Id).ToList();
            // Everyone is connected and alive one second before the deadline, so there is no
            // winner yet.
            engine.Observe("r1", ids, ids, 999);
            Assert.Equal(SurvivalWinner.None, engine.Winner);
            // Under a stale token, even a report with only hunters alive changes nothing.
            engine.Observe("old", ids, hunters, 999);
            Assert.Equal(SurvivalWinner.None, engine.Winner);
            // At the deadline, with objects still alive, the survivors win and the round finishes.
            engine.Observe("r1", ids, ids, 1000);
            Assert.Equal(SurvivalWinner.Survivors, engine.Winner);
            Assert.Equal(SurvivalPhase.Finished, engine.Phase);
        }

        [Theory]
        [InlineData("h,o", "h,o", 500, SurvivalWinner.None)]
        [InlineData("h,o", "h", 500, SurvivalWinner.Hunters)]
        [InlineData("o", "h,o", 500, SurvivalWinner.Survivors)]
        [InlineData("", "", 500, SurvivalWinner.Cancelled)]
        [InlineData("h,o", "h,o", 1000, SurvivalWinner.Survivors)]
        public void RoundWinnerFollowsWhoIsLeft(string connected, string living, double now, SurvivalWinner winner) {
            // Cases: only h living means the hunters win. Only o connected means the hunter left,
            // so the survivors win. Nobody connected cancels the round. Reaching the deadline with
            // everyone alive gives the survivors the win.
            SurvivalEngine engine = StartedRound();
            engine.Observe("r1", Ids(connected), Ids(living), now);
            Assert.Equal(winner, engine.Winner);
        }

        [Fact]
        public void BeforePlayOnlyDisconnectsCount() {
            SurvivalEngine engine = StartedRound(false);
            // Before play nobody is reported living, yet the round stays in Loading, because
            // deaths do not count yet.
            engine.Observe("r1", Ids("h,o"), Ids(""), 5000);
            Assert.Equal(SurvivalPhase.Loading, engine.Phase);
            // The hunter disconnecting ends the round for the survivors even while it is still
            // loading.
            engine.Observe("r1", Ids("o"), Ids("o"), 5000);
            Assert.Equal(SurvivalWinner.Survivors, engine.Winner);
        }

        [Fact]
        public void InvalidTeamsAreRefused() {
            var engine = new SurvivalEngine(1);
            // Seven players need two hunters. One id, a repeated id or an unknown id is refused.
            Assert.Throws<ArgumentException>(() => engine.PrepareTeams(Roster(7), false, new[] { "p1" }, false));
            Assert.Throws<ArgumentException>(() => engine.PrepareTeams(Roster(7), false, new[] { "p1", "p1" }, false));
            Assert.Throws<ArgumentException>(() => engine.PrepareTeams(Roster(7), false, new[] { "p1", "zz" }, false));
            // The solo flag with two players is refused.
            Assert.Throws<ArgumentException>(() => engine.PrepareTeams(Roster(2), false, null, true));
            var duplicate = Roster(3); duplicate[2].Id = "p1";
            // Two members sharing the id "p1" are refused.
            Assert.Throws<ArgumentException>(() => engine.PrepareTeams(duplicate, true, null, false));

            // Three players with p2 as the single hunter, so index 1 is the hunter and index 0 an
            // object. Each call builds a fresh list that can be broken on its own.
            Func<List<SurvivalMember>> teams = () => engine.PrepareTeams(Roster(3), false, new[] { "p2" }, false);
            var unarmed = teams(); unarmed[1].HasShotgun = false;
            var armedObject = teams(); armedObject[0].HasShotgun = true;
            var noHunter = teams(); noHunter[1].IsHunter = noHunter[1].HasShotgun = false;
            // BeginPrepared checks the teams again: every hunter must be armed, no object may be
            // armed, and there must be at least one hunter.
            foreach (var bad in new[] { unarmed, armedObject, noHunter })
                Assert.Throws<ArgumentException>(() => engine.BeginPrepared(1, 1, bad, false, "r1", 0));
            // A 0 in the first argument is refused, and so is a 65-character token.
            Assert.Throws<ArgumentException>(() => engine.BeginPrepared(0, 1, teams(), false, "r1", 0));
            Assert.Throws<ArgumentException>(() => engine.BeginPrepared(1, 1, teams(), false, new string('t', 65), 0));
            // None of the refused calls left a round started.
            Assert.False(engine.Active);

            engine.BeginPrepared(1, 1, teams(), false, "r1", 0);
            // A second round cannot begin while one is active, even with another token.
            Assert.Throws<InvalidOperationException>(() => engine.BeginPrepared(1, 1, teams(), false, "r2", 0));
        }

        [Fact]
        public void SoloTestHasNoHunterNoDeadlineAndEndsWhenThePlayerLeaves() {
            var engine = new SurvivalEngine(1);
            List<SurvivalMember> solo = engine.PrepareTeams(Roster(1), false, null, true);
            // A solo round has no hunter.
            Assert.Empty(Hunters(solo));
            engine.BeginPrepared(1, 1, solo, true, "t", 0);
            engine.WorldReady("t");
            engine.EquipmentReady("t", 0);
            // A solo round has no deadline, so a million seconds still leaves it playing.
            engine.Observe("t", Ids("p1"), Ids("p1"), 1e6);
            Assert.Equal(SurvivalPhase.Playing, engine.Phase);
            // The only player leaving cancels the round.
            engine.Observe("t", Ids(""), Ids(""), 1e6);
            Assert.Equal(SurvivalWinner.Cancelled, engine.Winner);
            // Returning and then Reset leave the engine inactive, ready for another BeginPrepared.
            engine.Returning();
            engine.Reset();
            Assert.False(engine.Active);
        }

        [Theory]
        [InlineData(1, "Crate", 1f, true)]
        [InlineData(0, "Crate", 1f, false)]
        [InlineData(1, " ", 1f, false)]
        [InlineData(1, "Crate", .05f, false)]
        [InlineData(1, "Crate", 4.1f, false)]
        [InlineData(1, "Crate", float.NaN, false)]
        public void PropDefinitionsNeedIdNameAndSaneSize(int id, string name, float sizeY, bool valid) {
            // A definition is valid only with a positive ItemId and a non-blank name. SizeY of
            // 0.05, 4.1 or NaN fails while 1 passes, and SizeZ of 4 is accepted.
            Assert.Equal(valid, new PropHuntObjectDefinition { ItemId = id, Name = name, SizeX = 1, SizeY = sizeY, SizeZ = 4 }.IsValid());
        }

        static SurvivalMapTriangle Tri(float ax, float az, float bx, float bz, float cx, float cz, float y) {
            // All three corners share height y, so the triangle is flat.
            return new SurvivalMapTriangle { Ax = ax, Ay = y, Az = az, Bx = bx, By = y, Bz = bz, Cx = cx, Cy = y, Cz = cz };
        }

        static IEnumerable<SurvivalMapTriangle> Rect(float x0, float z0, float x1, float z1, float y) {
            // Two triangles split along the diagonal cover the rectangle from x0..x1 by z0..z1
            // with no overlap.
            return new[] { Tri(x0, z0, x1, z0, x1, z1, y), Tri(x0, z0, x1, z1, x0, z1, y) };
        }

        static SurvivalMapRaster Run(SurvivalMapRaster raster, int budget) {
            while (!raster.Complete) Assert.InRange(raster.Step(budget), 0, budget);
            return raster;
        }

        static bool Bit(SurvivalMapRaster raster, int floor, int x, int z) {
            // Cells are row-major, z rows of Width cells. Cell c is bit c&7 of byte c>>3. For
            // example, x 57, z 0 is cell 57, which is bit 1 of byte 7.
            int cell = z * raster.Width + x;
            return (Convert.FromBase64String(raster.Floors[floor].Cells)[cell >> 3] & (1 << (cell & 7))) != 0;
        }

        static int Count(SurvivalMapRaster raster, int floor) {
            // Counts every set bit in the decoded bitmap, giving the number of marked cells on
            // that floor.
            return Convert.FromBase64String(raster.Floors[floor].Cells).Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
        }

        [Fact]
        public void MapRasterMarksIndoorFloorCells() {
            // A 10 by 5 floor, indoor below x 4.5: columns 0 to 57 of 128.
            var raster = Run(new SurvivalMapRaster(Rect(0, 0, 10, 5, 0).ToList(), (x, y, z) => x < 4.5f), 16384);
            // 10/128 and 5/64 both give square cells 0.078125 wide. Column 57's center is at about
            // 4.49, inside x < 4.5, while column 58's is at about 4.57, outside it.
            Assert.Equal(128, raster.Width);
            Assert.Equal(64, raster.Height);
            Assert.Equal(0, raster.Floors.Single().Y);
            Assert.True(Bit(raster, 0, 57, 0));
            Assert.False(Bit(raster, 0, 58, 0));
            Assert.True(Bit(raster, 0, 0, 63));
            // 58 indoor columns over all 64 rows.
            Assert.Equal(58 * 64, Count(raster, 0));
        }

        [Fact]
        public void MapRasterResumesAcrossSmallSteps() {
            // A right triangle covering the lower-left half of a 10 by 10 square, so the grid is
            // 128 by 128.
            var triangle = new List<SurvivalMapTriangle> { Tri(0, 0, 10, 0, 0, 10, 0) };
            var whole = Run(new SurvivalMapRaster(triangle, null), int.MaxValue);
            var sliced = Run(new SurvivalMapRaster(triangle, null), 3);
            // Budgets of 3 must give the same bitmap and the same number of cell tests as one
            // unbounded step, so resuming loses and repeats no work.
            Assert.Equal(whole.Floors.Single().Cells, sliced.Floors.Single().Cells);
            Assert.Equal(whole.CellTests, sliced.CellTests);
            // The corner (0,0) is inside the triangle, and the far corner (127,127) is outside it.
            Assert.True(Bit(whole, 0, 0, 0));
            Assert.False(Bit(whole, 0, 127, 127));
            // A budget of 0 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => sliced.Step(0));
        }

        [Fact]
        public void MapRasterSplitsFloorsAndDropsEmptyOrTinyOnes() {
            // Flat floors: 10 by 10 at height 0, 10 by 5 at 3 and 5 by 5 at 6.
            var source = Rect(0, 0, 10, 10, 0).Concat(Rect(0, 0, 10, 5, 3)).Concat(Rect(0, 0, 5, 5, 6)).ToList();
            // Area 0.5 at -3, given twice: too small to be a floor once the copy is dropped.
            source.Add(Tri(0, 0, 1, 0, 0, 1, -3));
            source.Add(Tri(0, 0, 1, 0, 0, 1, -3));
            // A triangle with a NaN corner is dropped, and building still succeeds because valid
            // triangles remain.
            source.Add(Tri(float.NaN, 0, 1, 0, 0, 1, 0));
            // A stair rising from 0 to 3 joins floors but never shifts their height.
            source.Add(new SurvivalMapTriangle { Bx = 2, Cx = 2, Cy = 3, Cz = 2 });
            // The floor at 6 has no indoor cell.
            var raster = Run(new SurvivalMapRaster(source, (x, y, z) => y < 5), 16384);
            // The indoor test accepts only y below 5, so the floor at 6 is dropped as empty and
            // the one at -3 as tiny. That leaves 0 and 3, in rising order.
            Assert.Equal(new[] { 0f, 3f }, raster.Floors.Select(f => f.Y));
            // Floor 3 covers z 0..5 of a 10-deep, 128-row grid, so row 0 is marked and row 127 is
            // not.
            Assert.True(Bit(raster, 1, 0, 0));
            Assert.False(Bit(raster, 1, 0, 127));
            // NearestFloor returns the index of the closest floor height: 2 is nearer 3 than 0, so
            // the answer is index 1.
            Assert.Equal(1, SurvivalMapRaster.NearestFloor(raster.Floors, 2f));
            // 1.5 lies halfway between 0 and 3, and index 0 is returned.
            Assert.Equal(0, SurvivalMapRaster.NearestFloor(raster.Floors, 1.5f));
            // With no floors the index is 0.
            Assert.Equal(0, SurvivalMapRaster.NearestFloor(null, 5f));
        }

        [Fact]
        public void MapRasterRefusesUnusableGeometry() {
            // An empty list is refused.
            Assert.Throws<ArgumentException>(() => new SurvivalMapRaster(new List<SurvivalMapTriangle>(), null));
            // A list whose only triangle has a NaN corner is refused.
            Assert.Throws<ArgumentException>(() => new SurvivalMapRaster(new List<SurvivalMapTriangle> { Tri(float.NaN, 0, 1, 0, 0, 1, 0) }, null));
            // A sliver 100 long but only 0.005 deep is refused.
            Assert.Throws<ArgumentException>(() => new SurvivalMapRaster(new List<SurvivalMapTriangle> { Tri(0, 0, 100, 0, 0, .005f, 0) }, null));
            // Nine flat floors spaced 3 apart are refused.
            var nineFloors = Enumerable.Range(0, 9).SelectMany(i => Rect(0, 0, 10, 10, i * 3)).ToList();
            Assert.Throws<ArgumentException>(() => new SurvivalMapRaster(nineFloors, null));
        }
    }
}
