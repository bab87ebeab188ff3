using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace XPortalMapPicker
{
    /// <summary>
    /// What this mod takes out of XPortal, looked up by name in XPortal's own assembly, so nothing here needs XPortal
    /// to build: its panel and the methods that build it and lay out its destination row, the panel's destination,
    /// the portals XPortal knows, and whether the server turned its map pings off.
    /// </summary>
    internal static class XPortalHooks
    {
        internal const string Guid = "xportal";

        /// <summary>
        /// A portal in XPortal's list.
        /// </summary>
        internal struct Portal
        {
            internal ZDOID Id;
            internal string Name;
            internal Vector3 Location;
        }

        private static FieldInfo current;
        private static FieldInfo mainPanel;
        private static FieldInfo destination;
        private static MethodInfo setDestination;
        private static FieldInfo known;
        private static FieldInfo portalId;
        private static FieldInfo portalName;
        private static FieldInfo portalLocation;
        private static FieldInfo mapPingDisabled;

        /// <summary>
        /// Whether XPortal was started by the loader.
        /// </summary>
        internal static bool Installed { get; private set; }

        internal static MethodBase BuildPanel { get; private set; }
        internal static MethodBase ArrangeDestinationRow { get; private set; }

        /// <summary>
        /// XPortal's panel, or null before it is first opened.
        /// </summary>
        internal static object Panel => current?.GetValue(null);

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            Installed = Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) && info?.Instance != null;
            if (!Installed)
            {
                missing.Add("XPortal");
                return;
            }
            Type plugin = info.Instance.GetType();
            Type panel = plugin.Assembly.GetType("XPortal.PortalPanel", false);
            Type portal = plugin.Assembly.GetType("XPortal.KnownPortal", false);
            current = Field(panel, "Instance", typeof(object), missing);
            mainPanel = Field(panel, "m_panel", typeof(GameObject), missing);
            destination = Field(panel, "m_destination", typeof(RectTransform), missing);
            known = Field(plugin, "KnownPortals", typeof(IEnumerable), missing);
            portalId = Field(portal, "Id", typeof(ZDOID), missing);
            portalName = Field(portal, "Name", typeof(string), missing);
            portalLocation = Field(portal, "Location", typeof(Vector3), missing);
            BuildPanel = Method(panel, "BuildPanel", Type.EmptyTypes, missing);
            ArrangeDestinationRow = Method(panel, "ArrangeDestinationRow", Type.EmptyTypes, missing);
            setDestination = Method(panel, "SetDestination", new[] { typeof(ZDOID) }, missing);
            List<string> pingMissing = new List<string>();
            mapPingDisabled = Field(plugin, "MapPingDisabled", typeof(bool), pingMissing);
            if (pingMissing.Count > 0)
                missingOptional.Add("XPortal's map ping setting (the portals aren't shown as pins, since the server's wish can't be read)");
        }

        internal static GameObject MainPanel(object panel)
        {
            return panel == null ? null : mainPanel.GetValue(panel) as GameObject;
        }

        /// <summary>
        /// The panel's destination chooser, whose row the Map button joins.
        /// </summary>
        internal static RectTransform Destination(object panel)
        {
            return panel == null ? null : destination.GetValue(panel) as RectTransform;
        }

        /// <summary>
        /// Chooses the portal on the panel, as choosing it in the panel's own list does.
        /// </summary>
        internal static void SetDestination(object panel, ZDOID portal)
        {
            setDestination.Invoke(panel, new object[] { portal });
        }

        /// <summary>
        /// True also when the setting can't be read, so no portal is shown against the server's wish.
        /// </summary>
        internal static bool ServerTurnedOffMapPing()
        {
            return mapPingDisabled == null || (bool)mapPingDisabled.GetValue(null);
        }

        internal static IEnumerable<Portal> KnownPortals()
        {
            if (!(known?.GetValue(null) is IEnumerable list))
            {
                yield break;
            }
            foreach (object item in list)
            {
                if (item != null)
                {
                    yield return new Portal
                    {
                        Id = (ZDOID)portalId.GetValue(item),
                        Name = (string)portalName.GetValue(item),
                        Location = (Vector3)portalLocation.GetValue(item),
                    };
                }
            }
        }

        /// <summary>
        /// The field, when it holds what <paramref name="holds"/> says; else null, named in <paramref name="missing"/>.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type holds, List<string> missing)
        {
            FieldInfo found = type == null ? null : AccessTools.Field(type, name);
            if (found != null && holds.IsAssignableFrom(found.FieldType))
            {
                return found;
            }
            missing.Add("XPortal's " + (type != null ? type.Name + "." : "") + name);
            return null;
        }

        private static MethodInfo Method(Type type, string name, Type[] parameters, List<string> missing)
        {
            MethodInfo found = type == null ? null : AccessTools.Method(type, name, parameters);
            if (found == null)
            {
                missing.Add("XPortal's " + (type != null ? type.Name + "." : "") + name);
            }
            return found;
        }
    }
}
