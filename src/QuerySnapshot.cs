namespace ValhallaMenuCompanion
{
// One server status result. Immutable, so the query worker can hand it to the main thread as is.
internal sealed class QuerySnapshot
{
    internal QuerySnapshot(string state, int players, int capacity, bool hasPlayers)
    {
        State = state;
        Players = players;
        Capacity = capacity;
        HasPlayers = hasPlayers;
    }

    internal string State { get; }
    internal int Players { get; }
    internal int Capacity { get; }
    internal bool HasPlayers { get; }
}
}
