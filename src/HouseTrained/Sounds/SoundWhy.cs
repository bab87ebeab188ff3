namespace HouseTrained.Sounds
{
    /// <summary>The sound part's hooks, numbered from zero with no gaps.</summary>
    internal enum SoundFeature { Register, Effects, Steps, Copies }

    /// <summary>Why a tame makes a sound. Stored on the tame's record by number: keep the numbers.</summary>
    internal enum SoundWhy { None, Calm, Content, Alert, Fight, Hurt, Moving, Distance, Other }

    /// <summary>One tame kind's knobs, by why it makes a sound.</summary>
    internal interface IKindKnobs
    {
        Knobs Of(SoundWhy why);
    }
}
