namespace SousChef
{
    /// <summary>Which station this object is; "Other" keeps everything this mod adds off it.</summary>
    internal static class Kinds
    {
        internal static StationKind Of(string prefab) => prefab switch
        {
            "piece_oven" => StationKind.Oven,
            "piece_cookingstation" => StationKind.Spit,
            "piece_cookingstation_iron" => StationKind.Iron,
            "piece_FrostFoundry" => StationKind.Foundry,
            _ => StationKind.Other
        };
    }
}
