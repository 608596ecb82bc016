namespace PelvaBex;

/// <summary>Tracks Valheim's four-summon Spirit Caller cycle.</summary>
internal sealed class SummonCycleState
{
    /// <summary>
    /// The cycle order differs from the unordered hash set in the collision feature.
    /// </summary>
    public static readonly string[] PrefabOrder =
        {"Boar_spiritcaller", "Wolf_spiritcaller", "Bjorn_spiritcaller", "Moose_spiritcaller"};
    public int NextIndex { get; private set; }

    public SummonCycleState(int savedIndex)
    {
        // A missing or out-of-range saved index starts the cycle at 0.
        NextIndex = savedIndex >= 0 && savedIndex < 4 ? savedIndex : 0;
    }

    /// <summary>Advances only when the created index is expected.</summary>
    public bool Commit(int createdIndex)
    {
        if (createdIndex != NextIndex) return false;
        // Wraps around, so committing index 3 sets NextIndex back to 0.
        NextIndex = (NextIndex + 1) % 4;
        return true;
    }
}
