using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace DrareVex.Kit
{
    /// <summary>
    /// The plug-in the loader starts: makes every module, binds their settings into its one config file, starts
    /// each whose game parts are found, and drives them every frame.
    /// </summary>
    [BepInPlugin(Bundle.Guid, Bundle.Name, Bundle.Version)]
    internal sealed class QoLPack : BaseUnityPlugin
    {
        /// <summary>Read by reflection (Spare Keys) for the modules that are stopped.</summary>
        private readonly List<ModuleHost> hosts = new List<ModuleHost>();
        private SettingsOrder order;

        /// <summary>Every module in the pack, each made once.</summary>
        private static IEnumerable<QoLModule> Modules()
        {
            yield return new AFKRaidBlocker.Module();
            yield return new MenUI.Module();
            yield return new PerformanceBoosts.Module();
            yield return new PowerWheel.Module();
            yield return new XPortalMapPicker.Module();
            yield return new MapViewRules.Module();
            yield return new Terraformer.Module();
            yield return new StoreStash.Module();
            yield return new ReserveStock.Module();
            yield return new ZFighter.Module();
            yield return new HouseTrained.Module();
            yield return new SpareKeys.Module();
            yield return new Grounded.Module();
            yield return new GrandEntrance.Module();
            yield return new WorldSettings.Module();
            yield return new Outfitter.Module();
            yield return new UseCase.Module();
            yield return new PortionControl.Module();
            yield return new BarNone.Module();
            yield return new TopperUpper.Module();
            yield return new SousChef.Module();
            yield return new CraftFromChests.Module();
            yield return new QuickFix.Module();
            yield return new NapTime.Module();
            yield return new ItemStandIcons.Module();
            yield return new AddToCart.Module();
            yield return new Hoarstone.Module();
            yield return new PickMeNot.Module();
            yield return new ComfortBuild.Module();
        }

        private void Awake()
        {
            foreach (QoLModule module in Modules()) hosts.Add(new ModuleHost(module));
            foreach (ModuleHost host in hosts) host.Bind(Config);
            foreach (ModuleHost host in hosts) host.Start(GetType().Assembly);
            order = new SettingsOrder(Config, hosts.Select(host => host.Module.DisplayName), Logger);
        }

        private void Update()
        {
            foreach (ModuleHost host in hosts) host.Update();
            order.Tick();
            // The shared services no module is sure to tick; each does its work at most once a frame.
            Chests.ChestClaims.Tick();
            Chests.ServerPack.Tick();
            Serving.HostPack.Tick();
            Chests.PerformanceMods.Tick();
        }

        private void LateUpdate()
        {
            foreach (ModuleHost host in hosts) host.LateUpdate();
        }
    }
}
