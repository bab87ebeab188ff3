// Stand-in for the game's platform layer (Splatform): the platform the game was started from, its signed-in
// user, and the ids users have on it.
using System;

namespace Splatform
{
    /// <summary>A user's id on a platform; the default one is no user.</summary>
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public PlatformUserID(string platform, string id)
        {
            Platform = platform ?? "";
            ID = id ?? "";
        }

        public string Platform { get; }
        public string ID { get; }
        public bool IsValid => !string.IsNullOrEmpty(Platform) && !string.IsNullOrEmpty(ID);
        /// <summary>The platform's name and the user's id on it, as the game names its fields.</summary>
        public string m_platform => Platform;
        public string m_userID => ID;

        public bool Equals(PlatformUserID other) => (Platform ?? "") == (other.Platform ?? "") && (ID ?? "") == (other.ID ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Platform ?? "", ID ?? "");
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => Platform + "_" + ID;
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    /// <summary>The user signed in on this machine.</summary>
    public interface ILocalUser : IUser
    {
        bool IsSignedIn { get; }
    }

    public interface IDistributionPlatform
    {
        ILocalUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        /// <summary>The platform the game was started from; none until the game has started on one.</summary>
        public static IDistributionPlatform DistributionPlatform { get; set; }
    }
}
