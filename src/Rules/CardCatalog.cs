/*
 * Reads the card list from a JSON file and can index it by card name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Valrerex
{
    /// <summary>
    /// Loads the card catalog from cards.json beside the game's assembly.
    /// </summary>
    public static class CardCatalog
    {
        public static Card[] Load(string path = null)
        {
            path ??= Path.Combine(AppContext.BaseDirectory, "cards.json");
            // IncludeFields makes the deserializer fill public fields as well as properties.
            return JsonSerializer.Deserialize<Card[]>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
        }

        /// <summary>
        /// A name that appears twice makes ToDictionary throw.
        /// </summary>
        public static Dictionary<string, Card> ByName(Card[] cards) => cards.ToDictionary(c => c.name);
    }
}
