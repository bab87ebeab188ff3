namespace HouseTrained.Keep;

/// <summary>What a press of the Keep key comes to.</summary>
internal enum KeepPress { Nothing, Keep, LetGo, Refused }

/// <summary>Who may let a kept tame go.</summary>
internal enum KeepWho { WhoeverKeptIt, Anyone }

/// <summary>The word a kept tame is shown with.</summary>
internal enum KeepWord { Keep, Spare, Cherish, Favorite, Protect }

/// <summary>When a tame's text shows the Keep key.</summary>
internal enum KeepKeyShown { WithTheKnifeInHand, Always, Never }
