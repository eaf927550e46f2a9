using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MimesisPowerUps.Core;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Reads one line of the host console into a request, with the grammar of the console guide:
    /// spawn &lt;id&gt;, xp &lt;joueur&gt; &lt;n&gt;, stat &lt;joueur&gt; &lt;statistique&gt; &lt;valeur&gt;,
    /// cellule &lt;joueur&gt; &lt;rareté&gt;, monstre &lt;id ou nom&gt; and monstre stop. A player is moi,
    /// a Steam id or a nickname, in quotes when it holds spaces. Keywords ignore case and accents.
    /// Limits that depend on the target (stat ranges, pending cells) are left to RunCheat.
    /// </summary>
    public static class CheatCommandParser
    {
        /// <summary>
        /// In StatRules.All order, so the index found is sent unchanged as StatIndex.
        /// </summary>
        private static readonly string[] StatWords = { "vie", "force", "endurance", "radiation", "vitesse", "capacite" };

        private sealed class Token
        {
            internal string Text;
            internal bool Quoted;
        }

        public static bool TryParse(string text, string localId, IEnumerable<UI.PlayerRow> players, IEnumerable<UI.CheatItemView> items,
            IEnumerable<UI.CheatMonsterView> monsters, out UI.CheatRequest request, out string error)
        {
            request = null;
            List<Token> tokens;
            if (!Split(text, out tokens, out error)) return false;
            if (tokens.Count == 0) { error = "Entre une commande avant de l'exécuter."; return false; }
            // A quoted first word is never a command.
            switch (tokens[0].Quoted ? "" : Word(tokens[0].Text))
            {
                case "spawn": return ParseSpawn(tokens, items, out request, out error);
                case "xp": return ParseXp(tokens, localId, players, out request, out error);
                case "stat": return ParseStat(tokens, localId, players, out request, out error);
                case "cellule": return ParseCell(tokens, localId, players, out request, out error);
                case "monstre": return ParseMonster(tokens, monsters, out request, out error);
                default:
                    error = "Commande inconnue : " + tokens[0].Text + ". Commandes : spawn, xp, stat, cellule, monstre.";
                    return false;
            }
        }

        private static bool ParseSpawn(List<Token> tokens, IEnumerable<UI.CheatItemView> items, out UI.CheatRequest request, out string error)
        {
            request = null;
            int id;
            if (tokens.Count != 2) { error = "Forme attendue : spawn <identifiant>, par exemple spawn 5120."; return false; }
            if (!TryId(tokens[1].Text, out id)) { error = "Identifiant d'objet invalide : " + tokens[1].Text + "."; return false; }
            bool known = false;
            if (items != null) foreach (UI.CheatItemView item in items) if (item != null && item.Id == id) { known = true; break; }
            if (!known) { error = "Aucun objet #" + id.ToString(CultureInfo.InvariantCulture) + " dans le catalogue."; return false; }
            request = new UI.CheatRequest { Kind = UI.CheatCommandKind.SpawnItem, ItemId = id };
            error = "";
            return true;
        }

        private static bool ParseXp(List<Token> tokens, string localId, IEnumerable<UI.PlayerRow> players, out UI.CheatRequest request, out string error)
        {
            request = null;
            string playerId;
            long xp;
            if (tokens.Count != 3) { error = "Forme attendue : xp <joueur> <nombre>, par exemple xp moi 100."; return false; }
            if (!TryPlayer(tokens[1], localId, players, out playerId, out error)) return false;
            // The same reading as the Players tab: an optional sign and digits, no group spaces.
            if (!long.TryParse(tokens[2].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out xp) || xp < 1L || xp > 1000000L)
            {
                error = "Entre un nombre entier de 1 à 1 000 000 XP.";
                return false;
            }
            request = new UI.CheatRequest { Kind = UI.CheatCommandKind.GrantXp, PlayerId = playerId, Xp = xp };
            return true;
        }

        private static bool ParseStat(List<Token> tokens, string localId, IEnumerable<UI.PlayerRow> players, out UI.CheatRequest request, out string error)
        {
            request = null;
            string playerId;
            double value;
            if (tokens.Count != 4) { error = "Forme attendue : stat <joueur> <statistique> <valeur>, par exemple stat moi radiation 125."; return false; }
            if (!TryPlayer(tokens[1], localId, players, out playerId, out error)) return false;
            int index = Array.IndexOf(StatWords, Word(tokens[2].Text));
            if (index < 0) { error = "Statistique inconnue : " + tokens[2].Text + ". Statistiques : vie, force, endurance, radiation, vitesse, capacite."; return false; }
            // A comma is read as a decimal point, so "112,5" is 112.5.
            if (!double.TryParse(tokens[3].Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
            {
                error = "Valeur invalide : " + tokens[3].Text + ". Entre un nombre, par exemple 125 ou 112,5.";
                return false;
            }
            request = new UI.CheatRequest { Kind = UI.CheatCommandKind.SetStat, PlayerId = playerId, StatIndex = index, StatValue = value };
            return true;
        }

        private static bool ParseCell(List<Token> tokens, string localId, IEnumerable<UI.PlayerRow> players, out UI.CheatRequest request, out string error)
        {
            request = null;
            string playerId;
            if (tokens.Count < 3) { error = "Forme attendue : cellule <joueur> <rareté>, par exemple cellule moi mythique."; return false; }
            if (!TryPlayer(tokens[1], localId, players, out playerId, out error)) return false;
            // The rarity may span several words: "peu commune".
            string rarity = Join(tokens, 2);
            int index = RarityIndex(rarity);
            if (index < 0) { error = "Rareté inconnue : " + rarity + ". Raretés : commune, peu commune, rare, epique, legendaire, mythique."; return false; }
            request = new UI.CheatRequest { Kind = UI.CheatCommandKind.GiveCell, PlayerId = playerId, RarityIndex = index };
            return true;
        }

        private static bool ParseMonster(List<Token> tokens, IEnumerable<UI.CheatMonsterView> monsters, out UI.CheatRequest request, out string error)
        {
            request = null;
            if (tokens.Count < 2) { error = "Forme attendue : monstre <identifiant ou nom>, ou monstre stop."; return false; }
            if (tokens.Count == 2 && !tokens[1].Quoted && Word(tokens[1].Text) == "stop")
            {
                request = new UI.CheatRequest { Kind = UI.CheatCommandKind.StopMonsterControl };
                error = "";
                return true;
            }
            // The name may span several words: monstre Mama Monkey.
            string needle = Join(tokens, 1);
            List<UI.CheatMonsterView> known = new List<UI.CheatMonsterView>();
            if (monsters != null) foreach (UI.CheatMonsterView monster in monsters) if (monster != null && monster.Id > 0) known.Add(monster);
            if (known.Count == 0) { error = "Aucun monstre n'est disponible pour le moment."; return false; }
            List<UI.CheatMonsterView> found = new List<UI.CheatMonsterView>();
            int id;
            if (TryId(needle, out id)) { foreach (UI.CheatMonsterView monster in known) if (monster.Id == id) found.Add(monster); }
            else
            {
                // A whole name wins over a part of a name: "otter" finds "Janitor Otter" only when
                // no monster is named "Otter".
                string word = Word(needle);
                foreach (UI.CheatMonsterView monster in known) if (Word(monster.Name) == word) found.Add(monster);
                if (found.Count == 0 && word.Length > 0)
                    foreach (UI.CheatMonsterView monster in known) if (Word(monster.Name).Contains(word)) found.Add(monster);
            }
            if (found.Count == 0) { error = "Aucun monstre ne correspond à " + needle + "."; return false; }
            if (found.Count > 1)
            {
                List<string> names = new List<string>();
                for (int index = 0; index < Math.Min(5, found.Count); index++) names.Add(found[index].Name + " #" + found[index].Id.ToString(CultureInfo.InvariantCulture));
                error = "Plusieurs monstres correspondent à " + needle + " : " + string.Join(", ", names.ToArray()) + (found.Count > 5 ? "…" : "") + ". Précise le nom ou l'identifiant.";
                return false;
            }
            UI.CheatMonsterView selected = found[0];
            if (!selected.CanControl)
            {
                error = string.IsNullOrWhiteSpace(selected.UnavailableReason) ? "Ce monstre ne peut pas être contrôlé dans cette version." : selected.UnavailableReason;
                return false;
            }
            request = new UI.CheatRequest { Kind = UI.CheatCommandKind.ControlMonster, MonsterId = selected.Id };
            error = "";
            return true;
        }

        /// <summary>
        /// An unquoted moi is the local player. Otherwise a Steam id of the list comes first, then
        /// a nickname with the exact case, then a nickname in any case; a nickname two players
        /// share is refused.
        /// </summary>
        private static bool TryPlayer(Token token, string localId, IEnumerable<UI.PlayerRow> players, out string playerId, out string error)
        {
            playerId = ""; error = "";
            string text = token.Text;
            if (!token.Quoted && Word(text) == "moi")
            {
                if (string.IsNullOrEmpty(localId)) { error = "Ton identifiant Steam est indisponible. Utilise ton pseudo entre guillemets."; return false; }
                playerId = localId;
                return true;
            }
            if (text.Length == 0) { error = "Le nom du joueur est vide."; return false; }
            List<UI.PlayerRow> known = new List<UI.PlayerRow>();
            if (players != null) foreach (UI.PlayerRow player in players) if (player != null && !string.IsNullOrEmpty(player.Id)) known.Add(player);
            foreach (UI.PlayerRow player in known) if (player.Id == text) { playerId = player.Id; return true; }
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                UI.PlayerRow match = null; bool shared = false;
                foreach (UI.PlayerRow player in known)
                    if (string.Equals((player.Name ?? "").Trim(), text, comparison)) { if (match != null && match.Id != player.Id) shared = true; match = player; }
                if (shared) { error = "Plusieurs joueurs s'appellent \"" + text + "\". Utilise leur identifiant Steam."; return false; }
                if (match != null) { playerId = match.Id; return true; }
            }
            error = "Joueur introuvable : " + text + ". Utilise moi, un identifiant Steam ou un pseudo entre guillemets.";
            return false;
        }

        /// <summary>
        /// Labels come from PowerUpCatalog, so "Peu Commune" is written peu commune, peu-commune or
        /// peucommune. Epique is accepted beside the catalog's Epic.
        /// </summary>
        private static int RarityIndex(string text)
        {
            string word = Word(text);
            if (word == "epique") return (int)Rarity.Epic;
            foreach (Rarity rarity in Enum.GetValues(typeof(Rarity)))
                if (Word(PowerUpCatalog.RarityLabel(rarity)) == word) return (int)rarity;
            return -1;
        }

        /// <summary>
        /// Whitespace separates words. A word that starts with ", “ or « runs to the matching
        /// closing mark, spaces included, and is trimmed: « Nom » gives Nom.
        /// </summary>
        private static bool Split(string text, out List<Token> tokens, out string error)
        {
            tokens = new List<Token>(); error = "";
            string line = text ?? "";
            int index = 0;
            while (index < line.Length)
            {
                char current = line[index];
                if (char.IsWhiteSpace(current)) { index++; continue; }
                char closing = current == '"' ? '"' : current == '\u201C' ? '\u201D' : current == '\u00AB' ? '\u00BB' : '\0';
                if (closing != '\0')
                {
                    int end = line.IndexOf(closing, index + 1);
                    if (end < 0) { error = "Guillemet fermant manquant."; return false; }
                    tokens.Add(new Token { Text = line.Substring(index + 1, end - index - 1).Trim(), Quoted = true });
                    index = end + 1;
                    continue;
                }
                int start = index;
                while (index < line.Length && !char.IsWhiteSpace(line[index])) index++;
                tokens.Add(new Token { Text = line.Substring(start, index - start) });
            }
            return true;
        }

        private static string Join(List<Token> tokens, int first)
        {
            List<string> words = new List<string>();
            for (int index = first; index < tokens.Count; index++) words.Add(tokens[index].Text);
            return string.Join(" ", words.ToArray());
        }

        /// <summary>
        /// Digits only, at least 1: no sign, space or group separator.
        /// </summary>
        private static bool TryId(string text, out int id)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
        }

        /// <summary>
        /// Lower case without accents, spaces, hyphens or apostrophes: "Capacité d'objets" gives
        /// "capacitedobjets".
        /// </summary>
        private static string Word(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char character in (text ?? "").Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark || char.IsWhiteSpace(character) ||
                    character == '-' || character == '\'' || character == '\u2019') continue;
                result.Append(char.ToLowerInvariant(character));
            }
            return result.ToString();
        }
    }
}
