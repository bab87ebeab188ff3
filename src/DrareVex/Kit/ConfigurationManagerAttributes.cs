using System;
using BepInEx.Configuration;

namespace DrareVex.Kit
{
    /// <summary>
    /// The hints a settings window reads from a setting's tags. The windows find it by this type name and read
    /// its fields by name, so neither may change.
    /// </summary>
#pragma warning disable 0649
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ShowRangeAsPercent;
        public Action<ConfigEntryBase> CustomDrawer;
        public Func<ConfigEntryBase, bool> CustomHotkeyDrawer;
        public bool? Browsable;
        public string Category;
        public object DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public string DispName;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
    }
#pragma warning restore 0649
}
