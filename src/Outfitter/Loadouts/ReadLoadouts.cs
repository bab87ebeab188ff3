using System.Collections.Generic;

namespace Outfitter.Loadouts
{
    // What reading a folder of loadout files gives back: the loadouts, and whether anyone wrote the folder with
    // something made later. The window notices newer so it can say the files are there and cannot be opened,
    // rather than saying the folder is empty.
    internal sealed class ReadLoadouts
    {
        internal readonly List<Loadout> Loadouts = new List<Loadout>();
        /// <summary>
        /// Set when a file was written by something newer; Loadouts then does not hold what that
        /// file has.
        /// </summary>
        internal bool NewerVersion;
        // A loadout file that cannot be read may not be one something newer wrote, so the window points at it instead
        // of saying the folder is empty.
        internal bool Readable = true;
        /// <summary>
        /// How many files were left out of Loadouts.
        /// </summary>
        internal int Skipped;
    }
}
