/*
 * Keeps the two-player battle state in step with a ranked server and applies the cosmic, hive,
 * astral, celestial and titanforge rules. ReadRankedBoard copies a server room into the local
 * arrays. It XORs each seat index with r.seat, so the local player always ends up as side 0. The
 * nullable remote* fields it fills take priority over counts computed locally in NamedCardsFor,
 * RecentDeathsFor, SpellCount and SearchableFor. StartCosmic and FinishCosmic bracket each turn of
 * Side, and spells pass through CosmicTarget before ResolveCosmic dispatches them by card name.
 * Changes to terrain or traits bump TraitRevision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Only in cosmic matches do Solara heal triggers claim tiles and Astral kills draw cards.
        /// </summary>
        private readonly bool cosmicMatch;
        /// <summary>
        /// When non-null this server list replaces the local deck scan in SearchableFor.
        /// </summary>
        internal Card[] remoteSearch;
        /// <summary>
        /// Holds the card picked for Assembly Protocol or Temporal Replication. CosmicTarget checks
        /// that it is still searchable or in hand, and ReadRankedBoard resets it.
        /// </summary>
        internal Card selection;
        public const string Cosmic = "Cosmic Convergence";
        private const string Hive = "Hive Mind";
        private const string Titan = "Titanforge Titan", Solara = "Solara, the Ascendant";
        /// <summary>
        /// A null value here means the count is computed from local state instead.
        /// </summary>
        internal bool? remoteDeaths, remoteHasForgeCard;
        internal int? remotePlayed;
        /// <summary>
        /// Indexed by local side after the reorder in ReadRankedBoard.
        /// </summary>
        internal int[] remoteSpellCounts;
        internal System.Action<string, Fighter, int> VisualTile;
        bool hasTerrain;
        internal bool LegacyTerrain;
        private readonly int openingSeed;
        private readonly int firstSide;
        bool exchanged;
        public const int Width = 14;
        public const int Height = 7;
        /// <summary>
        /// Equals Width * Height (14 * 7). A tile index t lies in column t % Width and row t /
        /// Width.
        /// </summary>
        public const int Area = 98;
        private const int DeckSize = 40;
        /// <summary>
        /// Card source for units summoned without coming from a deck, such as Hive Overmind.
        /// </summary>
        private readonly Card[] pool;

        #region Ranked sync

        /// <summary>
        /// Writes Electric into the given side's terrain layer and bumps TraitRevision so that
        /// trait-dependent state is refreshed.
        /// </summary>
        internal void ShowElectric(int side, int tile)
        {
            terrain[side, tile] = "Electric";
            hasTerrain = true;
            TraitRevision++;
        }

        /// <summary>
        /// Server arrays are in seat order, and XOR with r.seat maps them to local sides. Example:
        /// with seat 1, Mana[0] = r.mana[1] and Mana[1] = r.mana[0].
        /// </summary>
        internal void ReadRankedBoard(RankedRoom r, Dictionary<string, Card> catalog)
        {
            Turn = r.turn;
            // A negative winner stays -1. Otherwise winner 1 seen from seat 1 becomes local 0.
            Winner = r.winner < 0 ? -1 : r.winner ^ r.seat;
            DeckExhausted = r.reason == "exhaustion";
            // When Side is 0 the counts come from the room's top level, otherwise from
            // handPreview. If handPreview is null the previous remote values are kept.
            if (Side == 0)
            {
                remotePlayed = r.namedCards;
                remoteDeaths = r.recentDeaths;
                // A null search array compares as false here, so the flag becomes false rather
                // than null.
                remoteHasForgeCard = r.search?.Length > 0;
            }
            else if (r.handPreview != null)
            {
                remotePlayed = r.handPreview.namedCards;
                remoteDeaths = r.handPreview.recentDeaths;
                remoteHasForgeCard = r.handPreview.hasForgeCard;
            }
            // Index 0 is set to the local seat's count. Any array not of length 2 clears the
            // override.
            remoteSpellCounts = r.spellCounts?.Length == 2 ? new[] { r.spellCounts[r.seat], r.spellCounts[1 - r.seat] } : null;
            // Storing -1 lets CanShift pass this turn, while storing Turn blocks it.
            shifted[Side] = r.canShift ? -1 : Turn;
            // An entry whose name is missing from catalog throws KeyNotFoundException.
            remoteSearch = (r.search ?? Array.Empty<RankedHandCard>()).Select(entry =>
            {
                var card = catalog[entry.name].Copy();
                card.variantId = entry.variantId;
                return card;
            }).ToArray();
            selection = null;
            // Both hands are emptied but only the local hand, Hands[0], is refilled from the room.
            Hands[0].Clear();
            Hands[1].Clear();
            foreach (var entry in r.hand)
            {
                var card = catalog[entry.name].Copy();
                card.variantId = entry.variantId;
                card.cost = entry.cost;
                Hands[0].Add(card);
            }
            for (var s = 0; s < 2; s++)
            {
                Mana[s] = r.mana[s ^ r.seat];
                remaining[s] = r.deckCounts[s ^ r.seat];
            }
            // Room arrays are read at server index i, and local board arrays at the tile returned
            // by r.Tile(i).
            for (var i = 0; i < Area; i++)
            {
                var tile = r.Tile(i);
                // Earth locks apply only when the lock array covers all 98 tiles. Otherwise every
                // tile is unlocked.
                earthLock[tile] = r.lockedEarth?.Length == Area && r.lockedEarth[i];
                Owner[tile] = r.tiles[i] ^ r.seat;
                // Both layers are cleared so at most one layer holds terrain afterwards, and none
                // on locked tiles.
                terrain[0, tile] = terrain[1, tile] = null;
                if (!earthLock[tile])
                {
                    var kind = r.terrain[i];
                    // Electric and Thunderstorm are stored in the layer of the side opposite the
                    // owner, and other kinds in the owner's layer. Example: a side-0 tile with
                    // Electric sets terrain[1, tile]. An empty kind stores null.
                    terrain[kind == "Electric" || kind == "Thunderstorm" ? 1 - Owner[tile] : Owner[tile], tile] =
                        string.IsNullOrEmpty(kind) ? null : kind;
                }
            }
            TraitRevision++;
        }

        /// <summary>
        /// Gives -1 when no unit of the winning side has the Mastermind ability.
        /// </summary>
        internal void SetRankedMastermind() =>
            MastermindTile = Units.Find(u => u.Side == Winner && u.Card.ability == "Mastermind")?.Tile ?? -1;

        /// <summary>
        /// Leaves an existing result untouched and otherwise awards the match to side 1.
        /// </summary>
        internal void Concede()
        {
            if (Winner < 0)
                Winner = 1;
        }
        #endregion

        readonly System.Random random;
        int nextId;
        public readonly PracticeDifficulty Difficulty;
        internal readonly System.Random DecisionRandom;
        internal bool LegacyIncome;
        internal Action<int, Card> OnDraw;

        internal bool HasRecentDeaths => RecentDeathsFor(Side);
        /// <summary>
        /// Comparison binds tighter than ??, so a set remoteDeaths wins outright. Otherwise the
        /// current side checks the opponent's fallen list and any other viewer checks losses.
        /// </summary>
        bool RecentDeathsFor(int viewer) => remoteDeaths ?? (viewer == Side ? fallen[1 - viewer].Count : losses.Count) > 0;

        internal int NamedCards => NamedCardsFor(Side);
        internal int NamedCardsFor(int side) => remotePlayed ?? played[side].Count;
        internal int SpellCount(int side) => remoteSpellCounts?[side] ?? spells[side].Count;
        /// <summary>
        /// Unlike SpellCount, this ignores remoteSpellCounts.
        /// </summary>
        internal int NamedSpells => spells[Side].Count;

        /// <summary>
        /// Requires no winner, no shift yet this turn and at least four Quantum units on the side.
        /// </summary>
        internal bool CanShift => Winner < 0 && shifted[Side] != Turn && TraitCount(Side, "Quantum") >= 4;

        /// <summary>
        /// Moves a friendly Quantum unit to any empty, unlocked tile. The turn is recorded before
        /// the move, then the tile is claimed, terrain is entered and traits are recounted. Any
        /// failed check returns false with no state change.
        /// </summary>
        internal bool Shift(Fighter u, int tile)
        {
            if (!CanShift || u == null || !Units.Contains(u) || u.Side != Side || !u.HasTrait("Quantum") ||
                tile < 0 || tile >= Area || At(tile) != null || earthLock[tile])
                return false;
            shifted[Side] = Turn;
            var from = u.Tile;
            u.Tile = tile;
            Events.Add(new BattleAction(ActionKind.Push, u, from, tile, cue: "Quantum"));
            Claim(u, tile, from);
            CrossTile(u);
            RefreshTraits(Side);
            return true;
        }

        /// <summary>
        /// Only living units count, so dead units still in Units are ignored.
        /// </summary>
        IEnumerable<Fighter> Team(int side) => Units.Where(x => x.Side == side && x.HP > 0);

        #region Hive boards
        internal bool ReadyToForge => ReadyToForgeFor(Side);
        /// <summary>
        /// True when every name in parts has a living unit on the viewer's team.
        /// </summary>
        bool ReadyToForgeFor(int viewer) => parts.All(n => Team(viewer).Any(x => x.Card.name == n));

        /// <summary>
        /// Removes one unit per part name, preferring the unit on the given tile when it matches.
        /// First throws if a part is missing, so readiness must be checked beforehand.
        /// </summary>
        void SacrificeParts(int tile)
        {
            var spent = At(tile);
            foreach (var name in parts)
                Remove(spent?.Card.name == name ? spent : Team(Side).First(x => x.Card.name == name), tile);
        }

        /// <summary>
        /// Fewer than 2 Hive units give 0, 2 to 8 give 1 and 9 or more give 2, doubled by a living
        /// Hive Overmind. Example: 9 members plus Overmind give 4.
        /// </summary>
        internal int HiveScale(int side)
        {
            var count = TraitCount(side, Hive);
            return count < 2 ? 0 : (count >= 9 ? 2 : 1) * (Team(side).Any(x => x.Card.name == "Hive Overmind") ? 2 : 1);
        }

        #endregion

        #region Cosmic Convergence
        /// <summary>
        /// Range and move extras are reset on every call. The attack and hp bonuses add to what the
        /// caller has already accumulated. Astral bonuses scale with spells cast: 3 Astral units
        /// and 2 spells give +14 attack and +30 hp.
        /// </summary>
        void CosmicStats(Fighter u, ref int hp)
        {
            u.extraRange = u.extraMove = 0;
            if (u.HasTrait("Astral"))
            {
                var n = TraitCount(u.Side, "Astral"); var s = spells[u.Side].Count;
                u.BonusAttack += s * (n >= 4 ? 10 : n == 3 ? 7 : n == 2 ? 5 : 0);
                hp += s * (n >= 4 ? 25 : n == 3 ? 15 : n == 2 ? 10 : 0);
            }
            // Immune Hive units get no hive bonus, and non-Hive units stop here after any Astral
            // bonus.
            if (!u.HasTrait(Hive) || u.Immune) return;
            var b = HiveScale(u.Side);
            // Every other living teammate with a listed name adds its bonus, whether or not it has
            // the Hive trait. Two Drones at scale 2 give +20 attack.
            foreach (var x in Team(u.Side).Where(x => x != u))
                switch (x.Card.name)
                {
                    case "Hive Drone": u.BonusAttack += 5 * b; break;
                    case "Hive Ravager": u.BonusAttack += 10 * b; break;
                    case "Hive Sentinel": hp += 10 * b; break;
                    case "Hive Seer": u.extraRange += b; break;
                    case "Hive Stalker": u.extraMove += b; break;
                }
        }

        /// <summary>
        /// A unit is active when any of its listed traits reaches the threshold: 4 for Quantum, 3
        /// for Celestial, Titanforge, Mage, Swarm and element traits, and 2 otherwise.
        /// </summary>
        bool Active(Fighter u) => new[] {
            "Vanguard", "Brawler", "Support", "Siege", "Marksman", "Mage", "Earth", "Water", "Electric",
            "Fire", "Swarm", "Astral", "Celestial", Hive, "Quantum", "Titanforge"
        }.Any(t => u.HasTrait(t) && TraitCount(u.Side, t) >= (t == "Quantum" ? 4 : t == "Celestial" || t == "Titanforge" || t == "Mage" || t == "Swarm" || ElementTraits.Contains(t) ? 3 : 2));

        /// <summary>
        /// Picks up to n eligible tiles in random order. The list is materialised before claiming
        /// so claims do not alter the query mid-loop. With fewer eligible tiles, fewer are claimed.
        /// </summary>
        void TakeTiles(Fighter u, int n, string cue = null)
        {
            foreach (var t in Enumerable.Range(0, Area).Where(t => Eligible(u.Side, t)).OrderBy(t => random.Next()).Take(n).ToArray())
                Claim(u, t, u.Tile, -1, cue);
        }

        /// <summary>
        /// In cosmic matches, any real HP gain makes every living Solara, on either side, claim 5
        /// tiles.
        /// </summary>
        void Healed(Fighter u, int before)
        {
            if (!cosmicMatch || u.HP <= before) return;
            foreach (var solara in Units.Where(x => x.Card.name == Solara && x.HP > 0))
                TakeTiles(solara, 5);
        }

        /// <summary>
        /// Immune, dead and full-health units are skipped. The amount is scaled by the healer
        /// side's HealingPercent with integer division and capped at MaxHP. Example: 10 at 150
        /// percent heals 15, and the Impact flag is set because 15 exceeds 10.
        /// </summary>
        void Restore(Fighter from, Fighter u, int amount, string trait = null)
        {
            if (u.Immune || u.HP <= 0 || u.HP >= u.MaxHP) return;
            var before = u.HP;
            u.HP = Math.Min(u.MaxHP, u.HP + amount * HealingPercent(from.Side) / 100);
            Impact(from, u.Tile, u, trait, u.HP - before > amount, 0);
            Restored(from, u.HP - before);
            Healed(u, before);
        }

        void Credit(Fighter killer)
        {
            killer.Kills++;
            // An Astral killer draws once for each Astral Oracle on its team.
            if (cosmicMatch && killer.HasTrait("Astral"))
                foreach (var oracle in Team(killer.Side).Where(x => x.Card.name == "Astral Oracle"))
                    Draw(killer.Side);
        }

        /// <summary>
        /// Runs at the end of Side's turn. Each opposing Celestial Luminary heals the ally with the
        /// highest taken value, ties going to the lower Id. Per-turn damage and Cosmic Infusion
        /// attack are then removed, so infusion lasts one turn.
        /// </summary>
        void FinishCosmic()
        {
            foreach (var luminary in Team(1 - Side).Where(x => x.Card.name == "Celestial Luminary"))
            {
                var weakest = Team(luminary.Side).Where(x => x.taken > 0).OrderByDescending(x => x.taken)
                    .ThenBy(x => x.Id).FirstOrDefault();
                if (weakest != null) Restore(luminary, weakest, 10);
            }
            foreach (var x in Units) { x.taken = 0; x.AttackModifier -= x.infusion; x.infusion = 0; }
            // Read by Meteor Barrage to find units played on this side's last turn.
            lastTurn[Side] = Turn;
            // The fallen list is replaced, not extended, so only the latest turn's losses stay
            // available to Second Chance.
            fallen[Side].Clear(); fallen[Side].AddRange(losses); losses.Clear();
        }

        void StartCosmic()
        {
            // Temporary copies die at the start of their controller's turn. The array snapshot
            // keeps the kills from disturbing the query.
            foreach (var e in Team(Side).Where(x => x.echo).ToArray()) KillWithSpell(e, e);
            RefreshTraits(Side);
            // Needs 4 Titanforge units, a living home-side Titan and every part alive on its home
            // side. The Titan then claims 10 tiles, and resolution stops if that decided the
            // match.
            if (Winner < 0 && TraitCount(Side, "Titanforge") >= 4 && Team(Side).FirstOrDefault(x => x.Card.name == Titan && x.HomeSide == Side) is { } titan
                && parts.All(name => Team(Side).Any(x => x.Card.name == name && x.HomeSide == Side)))
            {
                TakeTiles(titan, 10, "Titanforge");
                if (Winner >= 0) return;
            }

            var celestials = TraitCount(Side, "Celestial");
            // At 3 or more Celestial units every unit heals itself 10, or 20 at 5 or more.
            if (celestials >= 3) foreach (var u in Team(Side)) Restore(u, u, celestials >= 5 ? 20 : 10, "Celestial");

            var scale = HiveScale(Side);
            if (scale == 0) return;
            var members = Team(Side).Where(x => x.HasTrait(Hive)).ToArray();
            foreach (var u in members)
            {
                if (u.Card.name == "Hive Mender")
                    foreach (var x in members.Where(x => x != u)) Restore(u, x, 5 * scale, Hive);
                // The Nexus claims 2 * scale tiles per other member. Example: 4 members at scale 1
                // give 6 tiles.
                if (u.Card.name == "Hive Mind Nexus")
                    TakeTiles(u, 2 * scale * (members.Length - 1));
            }
        }
        #endregion

        #region Spell resolution
        /// <summary>
        /// Adds a lasting +10 attack to each living, non-immune ally of the spell's side.
        /// </summary>
        void Resonance(Fighter spell)
        {
            foreach (var u in Team(spell.Side).Where(x => !x.Immune))
            {
                u.AttackModifier += 10;
                Impact(spell, u.Tile, u);
            }
        }

        /// <summary>
        /// Discarding Battle Resonance casts it through a transient fighter that is never added to
        /// Units.
        /// </summary>
        void Discarded(Card c)
        {
            if (c.name != "Battle Resonance") return;
            var spell = new Fighter(c, Side, 49, -1);
            Events.Add(new BattleAction(ActionKind.SpellCast, spell, spell.Tile, spell.Tile));
            Resonance(spell);
        }

        /// <summary>
        /// Records the card as played this turn. Starfall Colusus picks empty neighbours before
        /// dealing 15 to adjacent enemies, so tiles freed by those kills are not claimed.
        /// </summary>
        void OnPlayed(Fighter u)
        {
            played[Side].Add(u.Card.name);
            u.playedTurn = Turn;
            if (u.Card.name == "Nebula Leviathan") TakeTiles(u, 5);
            if (u.Card.name == "Starfall Colusus")
            {
                var cells = AdjacentTiles(u.Tile).ToArray();
                var empty = cells.Where(t => At(t) == null).ToArray();
                foreach (var x in Team(1 - Side).Where(x => cells.Contains(x.Tile)).ToArray()) SpellDamage(u, x, 15);
                foreach (var t in empty) Claim(u, t, u.Tile);
            }
        }

        /// <summary>
        /// These spells act on two units: the target and the unit at the destination tile.
        /// </summary>
        internal static bool PairSpell(Card c) => c.name == "Event Horizon" || c.name == "Cosmic Fortification" || c.name == "Cosmic Infusion" || c.name == "Forced Collision" || c.name == "Celestial Sacrifice";
        static bool CopySpell(Card c) => c.name == "Dimensional Echo" || c.name == "Perfect Replica";

        internal IEnumerable<Card> Searchable => SearchableFor(Side);
        /// <summary>
        /// Without a server list, scans only undrawn cards, the first remaining entries, for
        /// Titanforge names. It sorts them ordinally by name then variant so the order is stable.
        /// </summary>
        IEnumerable<Card> SearchableFor(int viewer) => remoteSearch ?? decks[viewer].Take(remaining[viewer]).Where(c => c.name.Contains("Titanforge")).OrderBy(c => c.name, StringComparer.Ordinal).ThenBy(c => c.variantId, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// An out-of-range index yields no choices. Temporal Replication offers the rest of the
        /// hand, excluding the card being played.
        /// </summary>
        internal Card[] ChoicesFor(int index)
        {
            var hand = Hands[Side]; if (index < 0 || index >= hand.Count) return Array.Empty<Card>();
            return hand[index].name switch
            {
                "Assembly Protocol" => Searchable.ToArray(),
                "Temporal Replication" => hand.Where((_, i) => i != index).ToArray(),
                _ => Array.Empty<Card>()
            };
        }

        /// <summary>
        /// Drawn cards are dropped and the undrawn ones are reshuffled with the new copies, so
        /// remaining equals the new deck length.
        /// </summary>
        internal void InsertDeck(Card c, int copies)
        {
            var d = decks[Side].Take(remaining[Side]).Concat(Enumerable.Range(0, copies).Select(_ => c.Copy())).ToArray();
            decks[Side].Clear(); ShuffleInto(Side, d); remaining[Side] = d.Length;
        }

        /// <summary>
        /// Moves the selection from the undrawn cards to hand and fires OnDraw. The remaining
        /// undrawn cards are then reshuffled.
        /// </summary>
        void SearchDeck()
        {
            var d = decks[Side].Take(remaining[Side]).ToList(); d.Remove(selection); Hands[Side].Add(selection); OnDraw?.Invoke(Side, selection); remaining[Side]--;
            decks[Side].Clear(); ShuffleInto(Side, d.ToArray());
        }

        /// <summary>
        /// Excludes immune units, earth-locked tiles and the named structures.
        /// </summary>
        bool HorizonTarget(Fighter u) => u != null && !u.Immune && !earthLock[u.Tile]
            && u.Card.name != "Stone Wall" && u.Card.name != "Mana Generator" && u.Card.name != "Multiplier" && u.Card.name != "Control Cannon" && u.Card.name != "360° Control Cannon" && u.Card.name != "Hive Mind Nexus";

        /// <summary>
        /// Units on different sides each take ownership of the tile they land on, and LastClaim is
        /// set to the first unit's old tile. Same-side swaps leave ownership alone. Terrain effects
        /// apply after both moves.
        /// </summary>
        void SwapPositions(Fighter first, Fighter second)
        {
            var a = first.Tile; var b = second.Tile;
            first.Tile = b; second.Tile = a;
            Events.Add(new BattleAction(ActionKind.Push, first, a, b, cue: "Event Horizon"));
            Events.Add(new BattleAction(ActionKind.Push, second, b, a, cue: "Event Horizon"));
            if (first.Side != second.Side)
            {
                TransferTile(b, first.Side); TransferTile(a, second.Side); LastClaim = a;
                Events.Add(new BattleAction(ActionKind.Claim, first, a, b, destination: b));
                Events.Add(new BattleAction(ActionKind.Claim, second, b, a, destination: a));
            }
            CrossTile(first); CrossTile(second);
        }

        bool CosmicTarget(Card c, Fighter u, int viewer)
        {
            // Immune units can be targeted only by global or tile spells.
            if (u != null && u.Immune && c.spellTarget != "global" && c.spellTarget != "tile") return false;
            return c.name switch
            {
                "Event Horizon" => HorizonTarget(u),
                "Cosmic Execution" => u != null && u.Attack < 30,
                "Perfect Replica" => u != null && !u.Card.unique,
                "Awakening Protocol" => NamedCardsFor(viewer) >= 15 && !Team(viewer).Any(x => x.Card.name == "Hive Overmind"),
                "Assembly Protocol" => selection != null && SearchableFor(viewer).Contains(selection),
                "Temporal Replication" => selection != null && Hands[viewer].Contains(selection),
                "Second Chance" => RecentDeathsFor(viewer),
                _ => true
            };
        }
        #endregion

        #region Echoes and board changes
        /// <summary>
        /// Ids are pre-incremented, so the first summoned unit gets 1.
        /// </summary>
        Fighter Summon(Card card, int side, int tile)
        {
            var u = new Fighter(card.Copy(), side, tile, ++nextId);
            Units.Add(u);
            Entered(u);
            Events.Add(new BattleAction(ActionKind.Deploy, u, tile, tile));
            return u;
        }

        /// <summary>
        /// Deploys up to 3 undrawn non-spell, non-Titan cards whose unique copy is not already in
        /// play, in deck order. Side 0 prefers low columns and side 1 high columns, then rows
        /// nearest row 3. Example: tile 45 is column 3, row 3, keyed 3 for side 0 and 10 for side
        /// 1. LinkedWall cards need a valid extension tile.
        /// </summary>
        void Converge(int side)
        {
            var d = decks[side].Take(remaining[side]).ToList(); int added = 0;
            // Iterates a snapshot because placed cards are removed from d.
            foreach (var c in d.ToArray())
                if (c.IsSpell || c.name == Titan || UniqueInPlay(side, c)) continue;
                else if (Enumerable.Range(0, Area).Where(t => Owner[t] == side && At(t) == null && (c.ability != "LinkedWall" || WallExtension(t) >= 0)).OrderBy(t => side == 0 ? t % Width : Width - 1 - t % Width).ThenBy(t => Math.Abs(t / Width - 3)).DefaultIfEmpty(-1).First() is int tile && tile >= 0)
                {
                    var u = Summon(c, side, tile);
                    if (c.ability == "LinkedWall")
                    {
                        var extension = Summon(c, side, WallExtension(tile));
                        u.WallPartner = extension;
                        extension.WallPartner = u;
                    }
                    d.Remove(c); remaining[side]--;
                    if (++added == 3) break;
                }
            decks[side].Clear(); ShuffleInto(side, d.ToArray());
        }

        /// <summary>
        /// The copy always joins Side, even when the source is an enemy. It becomes an echo when
        /// temporary or when the source was one, so StartCosmic removes it. The source's HP is
        /// saved before RefreshTraits and written back after it, so the copy keeps the source's
        /// current HP.
        /// </summary>
        void CopyUnit(Fighter u, int tile, bool temporary)
        {
            var copy = Summon(u.Card, Side, tile);
            copy.TitanBlessed = u.TitanBlessed; copy.Blessings.UnionWith(u.Blessings);
            copy.PermanentHP = u.PermanentHP; copy.AttackModifier = u.AttackModifier;
            copy.GrowthKills = u.GrowthKills; copy.FuryBonus = u.FuryBonus; copy.FuryUntil = u.FuryUntil; copy.CurseUntil = u.CurseUntil;
            copy.deathmarks = u.deathmarks; copy.infusion = u.infusion; copy.echo = temporary || u.echo; copy.Kills = u.Kills;
            copy.EarthGrowthTurn = u.EarthGrowthTurn; copy.OnElectric = u.OnElectric; copy.ElectricRoot = u.ElectricRoot; copy.WaterCrossed = u.WaterCrossed; copy.Ward = u.Ward; copy.Revived = u.Revived; copy.FrozenThrough = u.FrozenThrough; copy.BurnSource = u.BurnSource; copy.BurnDue = u.BurnDue;
            copy.BurnDamage = u.BurnDamage;
            copy.SkipTurn = u.SkipTurn; copy.Reloading = u.Reloading; copy.FirePercent = u.FirePercent; copy.FireThrough = u.FireThrough;
            copy.EvolveAfter = u.EvolveAfter;
            if (u.WallPartner != null && WallExtension(tile) is var extensionTile && extensionTile >= 0)
            {
                var extension = Summon(u.WallPartner.Card, Side, extensionTile);
                extension.PermanentHP = u.WallPartner.PermanentHP; extension.echo = copy.echo;
                copy.WallPartner = extension; extension.WallPartner = copy;
            }
            var hp = u.HP; RefreshTraits(Side); copy.HP = hp;
        }
        #endregion

        #region Cosmic effects
        /// <summary>
        /// The enemy list is taken before any effect, so targets killed mid-spell stay in it.
        /// Celestial Sacrifice reads the victim's attack before killing it. Meteor Barrage skips
        /// units with playedTurn 0. Second Chance copies a random card from fallen[1 - Side]. An
        /// unknown spell name throws InvalidOperationException.
        /// </summary>
        void ResolveCosmic(Fighter caster, Fighter u, int destination)
        {
            var c = caster.Card; var other = At(destination); var enemies = Team(1 - Side).Where(x => !x.Immune).ToArray();
            switch (c.name)
            {
                case "Assembly Protocol": SearchDeck(); break;
                case "Astral Revelation":
                    for (int j = 0; j < 3 && Winner < 0; j++) Draw(Side); break;
                case "Awakening Protocol":
                    Summon(pool.First(x => x.name == "Hive Overmind"), Side, caster.Tile); break;
                case "Celestial Judgement":
                    Restore(caster, u, 20);
                    foreach (var x in enemies) SpellDamage(caster, x, 10);
                    break;
                case "Celestial Sacrifice":
                    var damage = u.Attack;
                    KillWithSpell(caster, u);
                    SpellDamage(caster, other, damage);
                    break;
                case "Cosmic Convergence":
                    Converge(Side); Converge(1 - Side); break;
                case "Cosmic Execution": KillWithSpell(caster, u); break;
                case "Cosmic Fortification":
                    foreach (var x in new[] { u, other }) { x.PermanentHP += 50; x.HP += 50; Impact(caster, x.Tile, x); }
                    break;
                case "Cosmic Infusion":
                    foreach (var x in new[] { u, other }) { x.AttackModifier += 30; x.infusion += 30; Impact(caster, x.Tile, x); }
                    break;
                case "Deathmark": u.deathmarks++; break;
                case "Dimensional Echo":
                case "Perfect Replica": CopyUnit(u, destination, c.name == "Dimensional Echo"); break;
                case "Event Horizon": SwapPositions(u, other); break;
                case "Forced Collision": ResolveAttacks(u, other); break;
                case "Hive Curse": u.Blessings.Add(Hive); break;
                case "Meteor Barrage":
                    foreach (var x in enemies.Where(x => x.playedTurn > 0 && x.playedTurn == lastTurn[1 - Side])) SpellDamage(caster, x, 30); break;
                case "Omnistrike": ResolveAttacks(u, null); break;
                case "Quantum Spark": SpellDamage(caster, u, 5); break;
                case "Battle Resonance": Resonance(caster); break;
                case "Second Chance": var f = fallen[1 - Side]; Hands[Side].Add(f[random.Next(f.Count)].Copy()); break;
                case "Temporal Replication": InsertDeck(selection, 3); break;
                case "Territorial Collapse": TakeTiles(caster, 15); break;
                case "Void Needles": foreach (var x in enemies.OrderBy(x => random.Next()).Take(3)) SpellDamage(caster, x, 10); break;
                default: throw new InvalidOperationException(c.name);
            }
        }
        #endregion

        /// <summary>
        /// True when the side's terrain layer on that tile holds exactly this trait name.
        /// </summary>
        internal bool MarkedBy(int side, int tile, string trait) => terrain[side, tile] == trait;
    }
}
