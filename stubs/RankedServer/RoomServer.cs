// Stand-in for the ranked game server (not the server): it serves the room states of one match,
// read from a JSON file that holds an array of them, one for each poll.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RankedServer
{
    public sealed class RoomServer
    {
        readonly List<string> states = new List<string>();
        int next;

        public RoomServer(string path)
        {
            using var file = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var state in file.RootElement.EnumerateArray()) states.Add(state.GetRawText());
        }

        /// <summary>
        /// The next room state as the server sends it, or null once every state has been served.
        /// </summary>
        public string Poll() => next < states.Count ? states[next++] : null;
    }
}
