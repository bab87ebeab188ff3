namespace DrareVex.ItemStands;

using System;

/// <summary>
/// Whether the stand badges are on, and which prefab names count as item stands and as armour stands.
/// </summary>
internal sealed class StandRule
{
    internal StandRule(bool live, string stands, bool otherStands, string armorStands)
    {
        Live = live;
        // null settings become empty strings, so SameAs compares like with like.
        Stands = stands ?? string.Empty;
        OtherStands = otherStands;
        ArmorStands = armorStands ?? string.Empty;
    }

    internal bool Live { get; }

    internal string Stands { get; }

    internal bool OtherStands { get; }

    internal string ArmorStands { get; }

    /// <summary>
    /// Ordinal comparison, so case or spacing changes in the lists count as a change.
    /// </summary>
    internal bool SameAs(StandRule other) =>
        other != null &&
        other.Live == Live &&
        other.OtherStands == OtherStands &&
        string.Equals(other.Stands, Stands, StringComparison.Ordinal) &&
        string.Equals(other.ArmorStands, ArmorStands, StringComparison.Ordinal);

    /// <summary>
    /// The default is on, with two item stand names as a comma-separated list, other stands off,
    /// and one armour stand name.
    /// </summary>
    internal static readonly StandRule Default = new(true, "itemstand, itemstandh", otherStands: false, "ArmorStand");
}
