namespace TopperUpper
{
    // What a piece or an item is called, in the player's language.
    internal static class Names
    {
        // A shared name, localised once the game's localisation is up.
        internal static string Item(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName)) return string.Empty;
            // Before localisation is up the raw token is returned unchanged.
            return Localization.instance == null ? sharedName : Localization.instance.Localize(sharedName);
        }

        // The piece's own name token, or its prefab name for any other component.
        internal static string Of(Fed fed)
        {
            // A null or destroyed component still gets a name to show.
            if (fed == null || fed.Component == null) return "station";

            string key;
            switch (fed.Component)
            {
                case Fireplace fireplace: key = fireplace.m_name; break;
                case Smelter smelter: key = smelter.m_name; break;
                case Fermenter fermenter: key = fermenter.m_name; break;
                case ShieldGenerator shield: key = shield.m_name; break;
                case CookingStation cooking: key = cooking.m_name; break;
                case Turret turret: key = turret.m_name; break;
                case Beehive hive: key = hive.m_name; break;
                case SapCollector collector: key = collector.m_name; break;
                // Fed types without a name field here show their prefab name, passed through
                // localisation as if it were a token.
                default: key = fed.Prefab; break;
            }

            return Item(key);
        }
    }
}
