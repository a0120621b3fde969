/*
 * Counts markers per target kind in two fixed arrays indexed by the kind's numeric value. Every
 * Add raises the local count, and a shared Add also raises the shared count. Kinds outside 0..9
 * are dropped by Add and read back as zero. Describe lists only kinds with a local count, in kind
 * order.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Per-kind stored versus broadcast-eligible counts over the marker tables.
/// Integer indexing by the fixed kind ordinal keeps counting allocation-free.
/// </summary>
public sealed class SessionMarkKindTally
{
    public const int KindCount = 10;

    private readonly int[] _local = new int[KindCount];
    private readonly int[] _shared = new int[KindCount];

    public void Add(SessionMarkTargetKind kind, bool shared, SessionMarkIdentityKind identity = SessionMarkIdentityKind.None)
    {
        var index = (int)kind;
        if (index is < 0 or >= KindCount) return;
        _local[index]++;
        if (!shared) return;
        _shared[index]++;
        // Only shared adds with this identity are counted; an unshared add with the same identity
        // is not.
        if (identity == SessionMarkIdentityKind.PickupReplicator) PickupReplicated++;
    }

    public int LocalCount(SessionMarkTargetKind kind)
    {
        var index = (int)kind;
        return index is >= 0 and < KindCount ? _local[index] : 0;
    }

    public int SharedCount(SessionMarkTargetKind kind)
    {
        var index = (int)kind;
        return index is >= 0 and < KindCount ? _shared[index] : 0;
    }

    public int PickupReplicated { get; private set; }

    public int Total
    {
        get
        {
            var total = 0;
            // Total sums the local counts only, because each shared add was already counted there.
            for (var i = 0; i < KindCount; i++) total += _local[i];
            return total;
        }
    }

    public string Describe()
    {
        var text = string.Empty;
        for (var i = 0; i < KindCount; i++)
        {
            if (_local[i] == 0) continue;
            if (text.Length > 0) text += " ";
            // Each part reads as name=local/shared, so 3/1 means three stored, one of them
            // broadcast-eligible.
            text += ((SessionMarkTargetKind)i) + "=" + _local[i] + "/" + _shared[i];
        }

        // With no local counts the result is "none", never an empty string.
        return text.Length == 0 ? "none" : text;
    }
}
