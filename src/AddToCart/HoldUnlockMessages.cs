using HarmonyLib;
using DrareVex;

namespace AddToCart
{
    /// <summary>
    /// Holds back the "New item" messages while Discovery is holding, and counts the unlocks
    /// that arrive while Discovery is teaching.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class HoldUnlockMessages
    {
        /// <summary>
        /// Returning false drops the message; outside teaching or with the module off, everything
        /// passes.
        /// </summary>
        private static bool Prefix(string topic)
        {
            if (!Discovery.Teaching || !Module.IsOn) return true;
            if (Discovery.IsUnlock(topic) && Discovery.Current != null) Discovery.Current.Unlocked++;
            // Only $msg_new topics are held; null topics pass.
            return !Discovery.Holding || topic == null || !topic.StartsWith("$msg_new", System.StringComparison.Ordinal);
        }
    }
}
