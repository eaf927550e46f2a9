/*
 * Checks the cheat console parser against fixed lists of two players, one item and three monsters,
 * with "111" always passed as the local player, so "moi" resolves to that id. Accepted lines are
 * reduced by Describe to kind, target and value and compared with an expected string. Rejected
 * lines must return false, leave the request null and give an error containing a French reason.
 */
using System.Collections.Generic;
using System.Globalization;
using MimesisPowerUps.Integration;
using MimesisPowerUps.UI;
using Xunit;

namespace MimesisPowerUps.Tests {
    public class CheatCommandParserTests {
        /// <summary>
        /// Hôte shares the local id, so "hôte" and "moi" name the same player; the spaced name must
        /// be quoted to count as one token.
        /// </summary>
        static readonly List<PlayerRow> Players = new List<PlayerRow> {
            new PlayerRow { Id = "111", Name = "Hôte" }, new PlayerRow { Id = "222", Name = "Nom du joueur" } };
        static readonly List<CheatItemView> Items = new List<CheatItemView> { new CheatItemView { Id = 5120, Name = "Guitare" } };
        /// <summary>
        /// Statue is listed but unavailable, so naming it fails with its own UnavailableReason. All
        /// three names contain an "a", which makes "monstre a" ambiguous, while "otter" picks only
        /// Janitor Otter.
        /// </summary>
        static readonly List<CheatMonsterView> Monsters = new List<CheatMonsterView> {
            new CheatMonsterView { Id = 20000005, Name = "Mama Monkey", CanControl = true },
            new CheatMonsterView { Id = 20000019, Name = "Janitor Otter", CanControl = true },
            new CheatMonsterView { Id = 30, Name = "Statue", UnavailableReason = "Aucune attaque native pilotable." } };

        static bool Parse(string text, out CheatRequest request, out string error) {
            return CheatCommandParser.TryParse(text, "111", Players, Items, Monsters, out request, out error);
        }

        // Kind, target, then the field that kind uses.
        static string Describe(CheatRequest r) {
            string value = r.Kind == CheatCommandKind.SpawnItem ? r.ItemId.ToString(CultureInfo.InvariantCulture)
                : r.Kind == CheatCommandKind.GrantXp ? r.Xp.ToString(CultureInfo.InvariantCulture)
                : r.Kind == CheatCommandKind.SetStat ? r.StatIndex + "=" + r.StatValue.ToString(CultureInfo.InvariantCulture)
                : r.Kind == CheatCommandKind.GiveCell ? r.RarityIndex.ToString(CultureInfo.InvariantCulture)
                : r.Kind == CheatCommandKind.ControlMonster ? r.MonsterId.ToString(CultureInfo.InvariantCulture) : "";
            // Kinds without a target leave PlayerId unset, so it prints empty, as in
            // "SpawnItem::5120".
            return r.Kind + ":" + r.PlayerId + ":" + value;
        }

        /// <summary>
        /// Words match regardless of case and extra spaces, and a decimal comma is read and then
        /// printed invariantly (112,5 gives 112.5). Player names may use straight quotes or « »,
        /// and a rarity may span two words ("peu commune" gives index 1).
        /// </summary>
        [Theory]
        [InlineData("  SPAWN   5120 ", "SpawnItem::5120")]
        [InlineData("xp moi 100", "GrantXp:111:100")]
        [InlineData("xp 222 1000000", "GrantXp:222:1000000")]
        [InlineData("xp \"Nom du joueur\" 5", "GrantXp:222:5")]
        [InlineData("stat moi radiation 125", "SetStat:111:3=125")]
        [InlineData("stat moi vie 112,5", "SetStat:111:0=112.5")]
        [InlineData("stat hôte capacité 3", "SetStat:111:5=3")]
        [InlineData("cellule moi peu commune", "GiveCell:111:1")]
        [InlineData("cellule « Nom du joueur » Légendaire", "GiveCell:222:4")]
        [InlineData("monstre 20000005", "ControlMonster::20000005")]
        [InlineData("monstre otter", "ControlMonster::20000019")]
        [InlineData("monstre stop", "StopMonsterControl::")]
        public void AcceptsTheConsoleForms(string text, string expected) {
            CheatRequest request; string error;
            Assert.True(Parse(text, out request, out error), error);
            Assert.Equal(expected, Describe(request));
        }

        /// <summary>
        /// The XP limit is inclusive: 1000000 passes above and 1000001 fails here. "spawn 999" is a
        /// valid number that matches no item.
        /// </summary>
        [Theory]
        [InlineData("", "Entre une commande")]
        [InlineData("vole 3", "Commande inconnue")]
        [InlineData("spawn", "Forme attendue : spawn")]
        [InlineData("spawn abc", "Identifiant d'objet invalide")]
        [InlineData("spawn 999", "Aucun objet #999")]
        [InlineData("xp moi 1000001", "1 à 1 000 000 XP")]
        [InlineData("xp Inconnu 10", "Joueur introuvable")]
        [InlineData("xp \"Nom du joueur 10", "Guillemet fermant manquant")]
        [InlineData("stat moi chance 100", "Statistique inconnue")]
        [InlineData("stat moi vie beaucoup", "Valeur invalide")]
        [InlineData("cellule moi divine", "Rareté inconnue")]
        [InlineData("monstre dragon", "Aucun monstre ne correspond")]
        [InlineData("monstre a", "Plusieurs monstres")]
        [InlineData("monstre Statue", "Aucune attaque native pilotable.")]
        public void RejectsBadLinesWithAFrenchReason(string text, string reason) {
            CheatRequest request; string error;
            Assert.False(Parse(text, out request, out error));
            Assert.Null(request);
            Assert.Contains(reason, error);
        }
    }
}
