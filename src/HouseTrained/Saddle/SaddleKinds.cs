namespace HouseTrained.Saddle
{
    /// <summary>The saddle part's hooks, one value each, numbered from zero with no gaps.</summary>
    internal enum SaddleFeature { BagLoad, BagOpenRequest, SaddleRemoveAsk, SaddleRemove, BagDrop, BagWatch, BagInventoryKey, RideRequest, BagReload, WatchTick, BagMaking, MapMarks }

    /// <summary>What an ask to open a saddle bag comes to.</summary>
    internal enum BagOpen { NotHere, Held, Take, Ask, InUse }

    /// <summary>What to do next about a bag being taken.</summary>
    internal enum TakeNext { Open, Wait, GiveUp }

    /// <summary>What to do next about a claimed bag.</summary>
    internal enum ClaimNext { Drop, Wait, StandDown }

    /// <summary>Which saddled tames get a map mark.</summary>
    internal enum MarkWhich { EverySaddledTame, OnlyNamed }

    /// <summary>How a map mark looks.</summary>
    internal enum MarkLook { Saddle, Dot }

    /// <summary>The name under a map mark.</summary>
    internal enum MarkName { Name, NameAndS, None }
}
