/*
 * Holds one cap label; null text becomes empty, and Words puts "R " in front when Right is set.
 */
namespace SpareKeys
{
    internal readonly struct KeyCap
    {
        internal readonly string Text;
        internal readonly bool Right;
        internal readonly bool Key;

        internal KeyCap(string text, bool right, bool key)
        {
            Text = text ?? string.Empty;
            Right = right;
            Key = key;
        }

        internal string Words
        {
            get
            {
                return Right ? "R " + Text : Text;
            }
        }
    }
}
