/*
 * Registers the equipment-slot plugin: Awake binds two settings in the shared config file, syncs
 * only Enabled through the shared ServerSync (GamepadNav stays local) and patches the
 * Meldador.Equip namespace. Each frame it ticks shared and sync state, then, for a present local
 * player, runs queued equips, validation and panel placement. OnDestroy clears the panel and
 * unpatches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Meldador.Equip
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("MiteRia.Meldador", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "MiteRia.Meldador.Equip";
        public const string NAME = "Meldador 장비칸";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Hides the base plugin's own Config so every Bind here writes to the shared file.
        /// </summary>
        private ConfigFile Config => Shared.File;

        public static ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> GamepadNav;
        internal static ServerSync Sync;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind(Shared.P("Meldador.Equip", "장비칸"), "사용", true,
                "인벤토리 옆에 장비칸(투구·갑옷·바지·망토·유틸리티·장신구)을 두고, 장비를 끌어다 놓아 입고 벗습니다. false = 장비칸에 새로 놓지 않음.");
            GamepadNav = Config.Bind(Shared.P("Meldador.Equip", "장비칸"), "게임패드로 장비칸 이동", true,
                "게임패드 방향키로 인벤토리 맨 아래 줄에서 장비칸으로 내려가고 장비칸 사이를 오갑니다.");
            // Toggling Enabled redoes the slot-row layout and flags validation, so the next Update
            // re-sorts items.
            Enabled.SettingChanged += (a, b) => { if (Player.m_localPlayer != null) { Slots.EnsureLayout(Player.m_localPlayer); Validation.Dirty = true; } };
            Sync = Shared.Sync;
            Sync.Add(Enabled);

            _harmony = new Harmony(GUID);
            Patcher.PatchNamespace(_harmony, "Meldador.Equip");

            Shared.Loaded(GUID);
            Logger.LogInfo(NAME + " " + VERSION + " 로드 완료");
        }

        private void Update()
        {
            Shared.Tick();
            if (Sync != null) Sync.Tick();
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The queue runs before validation; equips it makes set Dirty, so items reach their
            // cells in this same frame.
            Slots.RunQueue(p);
            Validation.Run(p);
            var gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible()) Panel.Relocate(gui.m_playerGrid);
        }

        private void OnDestroy()
        {
            Panel.Clear();
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
