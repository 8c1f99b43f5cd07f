/*
 * Entry point: binds the config, applies the Harmony patches and runs the revive menu each frame.
 * Update reads the menu key, Escape, the selection keys and scrolling. TryOpenMenu checks the
 * local player's state with CanUseMenu and fills the static Targets list through TargetCollector,
 * and OnGUI draws that list and any hint through ReviveMenu. The static fields are the state the
 * other classes share: CursorUnlockPatch reads MenuVisible, and ReviveLogic reads the config
 * entries and writes LastRevive.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SelfResurrectionFix;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("PEAK.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.meow.selfresurrectionfix";
    public const string Name = "SelfResurrectionFix";
    public const string Version = "1.1.0";

    internal static readonly string DisplayVersion = ResolveDisplayVersion();

    internal const string LegacyHostGuid = "othermodder.peak.selfresurrection";  // 原版 Self Resurrection
    internal static ManualLogSource Log;
    internal static ConfigEntry<KeyCode> MenuKey;
    internal static ConfigEntry<float> ReviveOffsetUp;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<bool> ApplyPostReviveStatus;
    internal static ConfigEntry<bool> AllowDownedRevive;
    internal static ConfigEntry<bool> KeepPack;
    internal static ConfigEntry<bool> LogRevive;
    internal static ConfigEntry<bool> DisableLegacyHost;

    internal static Harmony HarmonyInstance;

    /// <summary>
    /// Filled by TargetCollector.Rebuild when the menu opens; entry i is the teammate chosen by
    /// SelectKeys[i] in TrySelectByKey.
    /// </summary>
    internal static readonly List<Character> Targets = new List<Character>();
    /// <summary>
    /// Starts at -999 so the first revive is not held by the cooldown: at Time.time 0 the elapsed
    /// time is already 999 seconds, unless Cooldown is set above that.
    /// </summary>
    internal static float LastRevive = -999f;
    internal static bool MenuVisible;
    internal static string HintText = string.Empty;
    /// <summary>
    /// The Time.time at which the hint stops drawing. At -1 nothing shows at startup, because OnGUI
    /// draws only while HintExpire &gt;= Time.time.
    /// </summary>
    internal static float HintExpire = -1f;
    internal static Vector2 Scroll;
    internal static bool HintIsError;

    // 数字键 1-9 + 字母 Q 到 P 一排
    internal static readonly KeyCode[] SelectKeys = new KeyCode[]
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
        KeyCode.Q, KeyCode.W, KeyCode.E, KeyCode.R, KeyCode.T, KeyCode.Y,
        KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P,
    };

    internal static bool LegacyHostPresent;
    internal static bool SisterModPresent;   // 姊妹模组 ReviveOthersFix

    void Awake()
    {
        Log = Logger;

        MenuKey = Config.Bind("Key", "MenuKey", KeyCode.Home, "打开复活菜单的按键。死亡或昏迷时生效。");
        ReviveOffsetUp = Config.Bind("Revive", "ReviveOffsetUp", 2.0f, "复活落点相对目标队友中心的上方偏移（米）。用于避免落点卡进对方身体或地形。");
        Cooldown = Config.Bind("Revive", "Cooldown", 1.5f, "两次复活之间的冷却秒数。");
        ApplyPostReviveStatus = Config.Bind("Revive", "ApplyPostReviveStatus", false, "复活后是否施加原版复活惩罚（诅咒 + 饥饿）。关闭时与童军雕像复活一致。");
        AllowDownedRevive = Config.Bind("Revive", "AllowDownedRevive", true, "是否允许在昏迷（半昏迷 passedOut / 完全昏迷 fullyPassedOut）状态下也复活。原版 Self Resurrection 只认死亡。");
        KeepPack = Config.Bind("Revive", "KeepPack", true, "复活时是否保留背包与手上的物品。PEAK 的 RPCA_ReviveAtPosition 默认会掉落全部物品。");
        LogRevive = Config.Bind("Diagnostics", "LogRevive", true, "每次复活时输出一行 [revive] 诊断日志。");
        DisableLegacyHost = Config.Bind("Compat", "DisableLegacyHost", true, "检测到原版 Self Resurrection 时，直接停用它的 Update。本模组已内置原版的全部功能，不停用的话两个模组会抢同一个 Home 键、弹出两套菜单。");
        Config.Save();   // 把全部配置项写盘
        RemoveStaleKeys();

        HarmonyInstance = new Harmony(Guid);
        // PatchAll applies the classes marked [HarmonyPatch], CursorUnlockPatch and
        // DropAllItemsPatch. LegacyHostPatch has no such attribute and is installed from Start
        // instead.
        HarmonyInstance.PatchAll(typeof(Plugin).Assembly);

        Log.LogInfo(
            $"{Name} {DisplayVersion} loaded. "
            + $"menuKey={MenuKey.Value}; "
            + $"applyStatus={ApplyPostReviveStatus.Value}; allowDowned={AllowDownedRevive.Value}; "
            + $"keepPack={KeepPack.Value}; cooldown={Cooldown.Value}s.");
    }

    private void RemoveStaleKeys()
    {
        // 清理旧版本遗留在磁盘上的配置键，以免误导用户。
        try
        {
            Config.Bind("Revive", "ExtraHeightOffset", 0f, string.Empty);   // Remove 只认已绑定的键
            Config.Remove(new ConfigDefinition("Revive", "ExtraHeightOffset"));
            Config.Save();
        }
        catch (System.Exception ex)
        {
            Log.LogDebug("清理旧配置键失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Needs HarmonyInstance from Awake, because DetectLegacyHost passes it to
    /// LegacyHostPatch.TryInstall.
    /// </summary>
    private void Start()
    {
        DetectLegacyHost();
        DetectSisterMod();
    }

    private void DetectLegacyHost()
    {
        try
        {
            LegacyHostPresent = AccessTools.TypeByName("SelfResurrection.Plugin") != null;
            if (!LegacyHostPresent)
            {
                return;
            }

            if (DisableLegacyHost.Value)
            {
                LegacyHostPatch.TryInstall(HarmonyInstance);
            }
            else
            {
                Log.LogWarning("检测到原版 Self Resurrection，但 DisableLegacyHost=false："
                    + "两个模组会同时响应 Home 键、弹出两套菜单。");
            }
        }
        catch (System.Exception ex)
        {
            Log.LogWarning("原版接管失败: " + ex.Message);
        }
    }

    private void DetectSisterMod()
    {
        try
        {
            SisterModPresent = AccessTools.TypeByName("ReviveOthersFix.Plugin") != null;
            if (SisterModPresent)
            {
                Log.LogInfo("检测到姊妹模组 ReviveOthersFix：清醒时的 Home 交给它，本模组不再弹提示。");
            }
        }
        catch (System.Exception ex)
        {
            Log.LogWarning("姊妹模组探测失败: " + ex.Message);
        }
    }

    private System.DateTime _lastConfigWrite;
    private float _nextConfigCheck;

    private static string ResolveDisplayVersion()
    {
        // 优先使用程序集的 InformationalVersion；没有该属性时回退到 BepInPlugin 常量 Version。
        try
        {
            AssemblyInformationalVersionAttribute attr =
                typeof(Plugin).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attr != null && !string.IsNullOrWhiteSpace(attr.InformationalVersion))
            {
                return attr.InformationalVersion;
            }
        }
        catch
        {
        }

        return Version;
    }

    /// <summary>
    /// Checks at most once every 2 seconds of game time. The first check only records the file's
    /// write time. Later checks reload the config when that time changes, so values read through
    /// .Value, such as Cooldown and KeepPack, take edits without a restart.
    /// </summary>
    void CheckConfigReload()
    {
        if (Time.time < _nextConfigCheck)
        {
            return;
        }
        _nextConfigCheck = Time.time + 2.0f;

        try
        {
            ConfigFile cfg = Config;
            if (cfg == null)
            {
                return;
            }

            string path = cfg.ConfigFilePath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return;
            }

            System.DateTime now = System.IO.File.GetLastWriteTimeUtc(path);
            // default(DateTime) marks that no write time has been recorded yet.
            if (_lastConfigWrite == default)
            {
                _lastConfigWrite = now;
                return;
            }
            if (now == _lastConfigWrite)
            {
                return;
            }

            _lastConfigWrite = now;
            cfg.Reload();
            Log?.LogInfo("[config] 检测到配置文件变化，已热重载。");
        }
        catch (System.Exception ex)
        {
            Log?.LogDebug("[config] 热重载失败: " + ex.Message);
        }
    }

    void Update()
    {
        CheckConfigReload();

        try
        {
            // The menu key toggles: it closes an open menu, and when the menu is closed it goes
            // through TryOpenMenu's checks. The return means no selection key is read in the same
            // frame.
            if (UnityEngine.Input.GetKeyDown(MenuKey.Value))
            {
                if (MenuVisible)
                {
                    MenuVisible = false;
                }
                else
                {
                    TryOpenMenu();
                }
                return;
            }

            if (!MenuVisible)
            {
                return;
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                MenuVisible = false;
                return;
            }

            // A selection key closes the menu and starts the revive, so scrolling is skipped for
            // that frame.
            if (TrySelectByKey())
            {
                return;
            }

            HandleScroll();
        }
        catch (System.Exception ex)
        {
            Log.LogError("Update 异常: " + ex);
        }
    }

    private bool TrySelectByKey()
    {
        // Only the first min(19, Targets.Count) teammates have a key; with 25 teammates, entries
        // 20 to 25 have none.
        int limit = Mathf.Min(SelectKeys.Length, Targets.Count);
        for (int i = 0; i < limit; i++)
        {
            if (UnityEngine.Input.GetKeyDown(SelectKeys[i]))
            {
                Character pick = Targets[i];
                MenuVisible = false;
                ReviveLogic.ReviveTo(pick);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Arrow keys move 40 and page keys move 200. A wheel movement in the same frame replaces the
    /// key value: 40 per notch with the sign flipped, so wheel-up scrolls up. Only the top is
    /// clamped; for example, Scroll.y 20 plus Up arrow gives max(0, -20) = 0.
    /// </summary>
    private void HandleScroll()
    {
        float delta = 0f;

        if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            delta = -40f;
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            delta = 40f;
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.PageUp))
        {
            delta = -200f;
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.PageDown))
        {
            delta = 200f;
        }

        float wheel = UnityEngine.Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) > 0.01f)
        {
            delta = -wheel * 40f;
        }

        if (Mathf.Abs(delta) > 0.01f)
        {
            Scroll.y = Mathf.Max(0f, Scroll.y + delta);
        }
    }

    /// <summary>
    /// The local character is checked before CanUseMenu reads its data, and Targets is rebuilt only
    /// after the state check, so a refused press leaves the previous list as it was.
    /// </summary>
    void TryOpenMenu()
    {
        Character local = Character.localCharacter;
        if (local == null || local.data == null)
        {
            Hint("本地角色尚未加载", isError: true);
            return;
        }

        if (!CanUseMenu(local))
        {
            // 姊妹模组负责清醒时的 Home 键，这里不再弹提示
            if (SisterModPresent)
            {
                return;
            }
            Hint(AllowDownedRevive.Value
                    ? "只有死亡/昏迷状态下才能复活"
                    : "只有死亡状态下才能复活（AllowDownedRevive 已关闭）",
                isError: true);
            return;
        }

        TargetCollector.Rebuild(Targets);
        if (Targets.Count == 0)
        {
            Hint("没有可用队友", isError: false);
            return;
        }

        MenuVisible = true;
        // Each opening starts at the top of the list.
        Scroll = Vector2.zero;
        Log.LogInfo($"[menu] 已打开，可选队友 {Targets.Count} 个");
    }

    void OnGUI()
    {
        try
        {
            if (MenuVisible)
            {
                ReviveMenu.Draw(Targets, ref Scroll);
            }

            // Hints are drawn apart from the menu, so a hint from a refused or finished revive
            // still shows after the menu closes.
            if (HintExpire >= Time.time)
            {
                ReviveMenu.DrawHint(HintText, HintIsError);
            }
        }
        catch (System.Exception ex)
        {
            Log.LogError("OnGUI 异常: " + ex);
        }
    }

    void OnDestroy()
    {
        // 释放本次运行时做的所有 patch，避免卸载后残留过期补丁
        try
        {
            HarmonyInstance?.UnpatchSelf();
        }
        catch (System.Exception ex)
        {
            Log?.LogWarning("UnpatchSelf failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Dead always qualifies; passed-out or fully-passed-out qualifies only when AllowDownedRevive
    /// is on. ReviveLogic calls this again when a teammate is picked, so a player who recovered
    /// while the menu was open is refused.
    /// </summary>
    internal static bool CanUseMenu(Character local)
    {
        CharacterData data = local.data;
        if (data == null)
        {
            return false;
        }

        if (data.dead)
        {
            return true;
        }

        if (!AllowDownedRevive.Value)
        {
            return false;
        }

        return data.passedOut || data.fullyPassedOut;
    }

    /// <summary>
    /// Replaces any current hint; only one hint shows at a time, for 3 seconds of game time.
    /// </summary>
    internal static void Hint(string text, bool isError = false)
    {
        HintText = text;
        HintExpire = Time.time + 3.0f;
        HintIsError = isError;
    }
}
