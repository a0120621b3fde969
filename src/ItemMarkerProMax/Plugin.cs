/*
 * Boots the marker plugin and keeps its config live. Load reads the raw cfg text before any
 * binding to decide whether the icon-group key is bound at all. It then applies the icon group,
 * the marker multipliers and the diagnostics switch, builds the hot-reload coordinator, and
 * registers the host component, the Harmony patches and the feature, in that order. At runtime,
 * PollConfigReload drives the coordinator, which can call Config.Reload. The resulting
 * ConfigReloaded event leads to QueueReloadedConfig. CompleteConfigHotReload then reports the
 * outcome, while SettingChanged handles in-process edits to bound entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Solrelix.ItemMarker;
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Managers;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using UnityEngine;

namespace ItemMarkerProMax
{
    [BepInPlugin("PribeFen.ItemMarkerProMax", "ItemMarkerProMax", "1.4.7")]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Constructed when the type is initialized, but only initialized and attached to the
        /// driver inside Load.
        /// </summary>
        internal static readonly ItemMarker MarkerFeature = new ItemMarker();

        /// <summary>
        /// Assigned in Load just before the coordinator is built; the static entry points stay
        /// no-ops until both are set.
        /// </summary>
        internal static Plugin Instance;

        private ConfigHotReloadCoordinator _configHotReload;
        /// <summary>
        /// Stays null when the cfg decision is Vanilla, because the key is then never bound.
        /// </summary>
        private ConfigEntry<string> _iconGroup;
        private ConfigEntry<float> _opacityMultiplier;
        private ConfigEntry<float> _iconScaleMultiplier;

        public override void Load()
        {
            // Must come first: until Setup runs, every Logs call is silently dropped.
            Logs.Setup(Log);
            var configPath = ConfigFilePath();
            // File existence is checked before any Config.Bind below, so the decision reflects the
            // cfg as it was before this plugin's bindings.
            var fileExists = System.IO.File.Exists(configPath);
            // A missing file, an empty path or a read error all reach TryRead as null text.
            var configState = IconGroupConfigSource.TryRead(fileExists ? TryReadConfigText(configPath) : null, out var requestedIconGroup);
            var configDecision = IconGroupConfigSource.Decide(fileExists, configState);

            // In Vanilla mode, Bind is skipped, so no entry exists and icon-group edits are
            // ignored later.
            ConfigEntry<string> iconGroupSetting = configDecision == IconGroupConfigDecision.Vanilla
                ? null
                : Config.Bind(
                    "Icons",
                    "IconGroup",
                    IconGroupSelection.DefaultGroup,
                    "选择当前使用的图标资源目录组，填写 BepInEx/plugins/ItemMarkerProMax/Assets/icons 下的文件夹名" +
                    "（内置 Helldivers2V2（默认，绝地潜兵 2 II · 战备图标）、" +
                    "Helldivers2（绝地潜兵 2 I · 物品剪影）、Minecraft），不区分大小写。" +
                    "留空表示直接读取 Assets/icons 根目录下的 PNG（默认的 9 张上游图标），" +
                    "这与“cfg 里没有这个键”不同：全新安装（第一次生成 cfg）会写入并默认使用 Helldivers2V2；" +
                    "已存在的 cfg 若没有这个键（被删除、被注释或不在 [Icons] 节），则任何图标组都不加载，标记显示游戏原版图标。" +
                    "组名未知、含路径分隔符/.. 或组目录缺失时，不回退到别的内置组、也不会沿用上一次加载的组：" +
                    "写一条警告，所有标记继续显示游戏原生的默认图标；把配置改成已安装的组名后数秒内生效，插件只监视 cfg、不监视图标目录，" +
                    "所以单纯把缺的目录补进去需要重启游戏才生效。" +
                    "保存 cfg 后数秒内生效（插件每 0.5 s 轮询一次配置文件），无需重启游戏。");
            // The startup group comes from the raw file parse via ValueFor, not from
            // iconGroupSetting.Value, so a Vanilla decision still yields a value without a bound
            // entry.
            ItemMarker.ConfigureIconGroup(IconGroupConfigSource.ValueFor(configDecision, requestedIconGroup, IconGroupSelection.DefaultGroup));
            // AcceptableValueRange makes BepInEx clamp the bound value into the policy's
            // minimum–maximum range.
            var opacityMultiplierSetting = Config.Bind(
                "Markers",
                "OpacityMultiplier",
                MarkerVisualPolicy.DefaultOpacityMultiplier,
                new ConfigDescription(
                    "本模组标记的透明度倍率：乘在每个标记自身的正常/瞄准透明度上" +
                    "（例如基准 0.9 x 0.80 = 0.72，瞄准基准 0.4 x 0.80 = 0.32），" +
                    "不改变颜色与瞄准时的相对淡化。取值 0 ~ 1；1.0 精确恢复旧版 alpha，数值越小越透明。" +
                    "保存 cfg 后数秒内生效（插件每 0.5 s 轮询一次配置文件），" +
                    "已存在和新生成的标记都会使用新倍率，无需重启游戏。",
                    new AcceptableValueRange<float>(MarkerVisualPolicy.MinimumOpacityMultiplier, MarkerVisualPolicy.MaximumOpacityMultiplier)));
            var iconScaleMultiplierSetting = Config.Bind(
                "Markers",
                "IconScaleMultiplier",
                MarkerVisualPolicy.DefaultIconScaleMultiplier,
                new ConfigDescription(
                    "本模组标记的图标大小倍率：8 类标记共用同一基准数值 "
                    + "0.4（旧 Minecraft 图标尺寸），再乘该倍率。默认 "
                    + "0.4 x 0.85"
                    + " = 0.34，即旧 Minecraft 图标的 0.85 倍；"
                    + "设为 1.0 时恢复旧 Minecraft 原尺寸，全部类型统一为 0.4。"
                    + "取值 "
                    + "0.25 ~ 2"
                    + "。本模组加载的自定义 PNG 已做画布归一化：最长边统一为 "
                    + "4 世界单位"
                    + "（256 图 64 ppu、128 根图 32 ppu、512 图 128 ppu，非方形按最长边且保持原比例、不拉伸），"
                    + "因此不同画布的自定义图标在同一倍率下等大。"
                    + "倍率只缩放图标：标题会按“该标记自己的旧 holder 基准 / 当前 holder”反向补偿 —— "
                    + "普通标记按旧 0.4 基准，安全门按其旧 0.275 基准（0.275 x 1.75 = 0.48125，偏移也是 0.275 x 原偏移），图标仍统一用 0.4 基准；"
                    + "Pin 位于 marker 根下，不受影响；marker 根（游戏的距离缩放曲线）从不改写。"
                    + "注意：七类设施标记使用游戏原生 sprite，其样式子物体各自带 45/50/54/60 的局部缩放、"
                    + "sprite ppu 也不同（2.0 / 1.28 / 1.0），其中 6 个是 Sliced（size 120）样式，因此“跨样式"
                    + "完全等大”尚未实现、也仍未实测；"
                    + "自定义 PNG 的可见主体（alpha≥128"
                    + " 的包围盒）在加载 sprite 时测量一次，按用户 ~2 m 画面里的 "
                    + "224×"
                    + "176（对 "
                    + "256 基准）参考框折算为各向同性倍率，夹在 "
                    + "176/256 ~ "
                    + "224/176"
                    + "：工具/弹药/医疗约为 0.786 / 0.846 / 1.0，三者可见高度同为 2.75 世界单位，"
                    + "且不会放大到超出该参考框；长宽比、PNG 字节与贴图矩形不变。"
                    + "注意满铺无透明留白的图（内容占满画布）会被缩到 176/"
                    + "256 = 0.6875 倍画布，这是“装进参考框”的预期结果。"
                    + "空透明、坏图、16-bit、隔行、调色板与带 tRNS 颜色键的图安全回退为画布归一化；"
                    + "若该测量在运行时不可用或抛异常，只回退为画布归一化且图标照常生成。"
                    + "近距 < 2 m 时图标不再随原生根距离曲线继续放大：holder 乘 s("
                    + "2 m)/s(d)（"
                    + "2 m 及更远不变），参数从 NavMarkerLayer 只读、不写全局。"
                    + "按已核实曲线：s(2"
                    + " m)=0.933333、s(0)=1，故 "
                    + "2 m→0 m 原生根仍会长大约 7.1%，"
                    + "本项正好抵掉它（holder 0.34 → 0.317333，即小约 6.7%）；"
                    + "曲线在 18 m 即触底 m_markerScaleMin "
                    + "0.4，30"
                    + " m 只是距离项的分母饱和点。"
                    + "Sliced 样式（drawMode 1、size 120）由 renderer.size 决定、"
                    + "忽略 sprite ppu，本次未覆盖。"
                    + "已实现的是共用同一缩放输入与自定义图画布等大。实际观感需进关卡确认（跨样式等大仍未实测）。"
                    + "保存 cfg 后数秒内生效：插件每 0.5 s 轮询一次配置文件，已存在和新生成的标记都会使用新倍率，无需重启游戏。",
                    new AcceptableValueRange<float>(
                        MarkerVisualPolicy.MinimumIconScaleMultiplier,
                        MarkerVisualPolicy.MaximumIconScaleMultiplier)));
            // Applied once here with the bound values; later changes go through
            // RequestMarkerVisualMultipliers instead.
            MarkerVisualPolicy.Configure(opacityMultiplierSetting.Value, iconScaleMultiplierSetting.Value);
            var markerPlacementSetting = Config.Bind(
                "Diagnostics",
                "MarkerPlacement",
                false,
                "诊断开关：开启后，每次标记放置变化写一行 [DIAG] marker placement: （marker 类型/名称、"
                + "TrackingTrans 是否为空、"
                + "相机是否可用、到相机距离、holder localScale、近距系数、contentScale、"
                + "pivotY 与可见底边补偿、图标世界坐标、标题世界偏移）。"
                + "整场最多 200 行，同一标记只在移动超过 0.5 单位或 holder 缩放变化超过 0.01 后才重复，"
                + "关闭时零输出、不受其它日志开关影响；仅用于定位图标与物品的贴合问题。\n"
                + "Diagnostics switch: when true, every placement change of a managed marker writes one bounded "
                + "\"[DIAG] marker placement:\" line (marker type/name, "
                + "whether TrackingTrans is null, "
                + "whether a camera is available, distance to the camera, holder localScale, "
                + "near-field factor, contentScale, "
                + "pivotY and the visible-bottom compensation, icon world position, title world offset). "
                + "At most 200"
                + " lines per session, a marker repeats only after it moved more than 0.5 units or its holder scale changed by more than 0.01, and "
                + "nothing at all is written while this is false (no other log/verbose switch can turn it on). "
                + "Support switch for the icon-vs-item alignment report.");
            // Defaults to false, so the diagnostics stay silent unless the cfg enables them.
            MarkerPlacementDiagnostics.Configure(markerPlacementSetting.Value);
            _iconGroup = iconGroupSetting;
            _opacityMultiplier = opacityMultiplierSetting;
            _iconScaleMultiplier = iconScaleMultiplierSetting;
            Instance = this;
            // The stamp reader re-resolves the path on every call because ConfigFilePath can
            // return null. The apply callback queues values, and the two loggers format success
            // with the applied multipliers or failure with the exception.
            _configHotReload = new ConfigHotReloadCoordinator(
                () => ConfigFileStamp.Read(ConfigFilePath()),
                QueueReloadedConfig,
                (opacityMultiplier, iconScaleMultiplier) => Logs.LogInfo(
                    ConfigReloadReport.Success(opacityMultiplier, iconScaleMultiplier)),
                exception => Logs.LogError(ConfigReloadReport.Failure(exception)));

            // Runs after Logs.Setup so the localization entry count reaches the log.
            EntryPoint.Init();

            // An IL2CPP type must be registered with ClassInjector before AddComponent can create
            // it; reversing these two lines breaks host creation.
            ClassInjector.RegisterTypeInIl2Cpp<ItemMarkerHost>();
            ItemMarkerHost.Instance = AddComponent<ItemMarkerHost>();

            // Patches every Harmony-annotated class in this assembly.
            new Harmony("PribeFen.ItemMarkerProMax").PatchAll(typeof(Plugin).Assembly);
            // Init runs before Attach, so the driver only ever sees an initialized feature.
            MarkerFeature.Init();
            FeatureDriver.Attach(MarkerFeature);

            Config.SettingChanged += (_, args) =>
            {
                // Ignores events that carry no changed setting.
                if (args?.ChangedSetting == null) return;
                // Section and key are matched case-insensitively through IsSetting. Either
                // multiplier change re-sends both current values together.
                if (IsSetting(args.ChangedSetting.Definition, "Icons", "IconGroup"))
                {
                    // Null in Vanilla mode, so icon-group edits are ignored until the key is bound
                    // on a later start.
                    if (_iconGroup != null)
                        ItemMarker.RequestIconGroupReload(_iconGroup.Value);
                }
                else if (IsSetting(args.ChangedSetting.Definition, "Markers", "OpacityMultiplier")
                    || IsSetting(args.ChangedSetting.Definition, "Markers", "IconScaleMultiplier"))
                    ItemMarker.RequestMarkerVisualMultipliers(
                        opacityMultiplierSetting.Value,
                        iconScaleMultiplierSetting.Value);
                else if (IsSetting(args.ChangedSetting.Definition, "Diagnostics", "MarkerPlacement"))
                    MarkerPlacementDiagnostics.Configure(markerPlacementSetting.Value);
            };

            // A file reload is forwarded to the coordinator, which decides whether to apply it.
            Config.ConfigReloaded += (_, _) => _configHotReload?.OnConfigFileReloaded();
            // Primed only after every handler is wired, so the first poll already has its
            // callbacks.
            PrepareConfigHotReload();

            Logs.LogInfo("[DIAG] build: marker-side bottom anchor + placement diagnostics");
            Logs.LogInfo("ItemMarkerProMax 1.4.7 loaded");
        }

        /// <summary>
        /// Re-reads the raw cfg text instead of trusting _iconGroup, so a deleted or restored key
        /// is noticed. The planner compares the parsed group with IconManager's current and
        /// requested state to decide whether an icon reload is queued. The multipliers from the
        /// plan are requested on every call.
        /// </summary>
        private void QueueReloadedConfig()
        {
            var configState = IconGroupConfigSource.TryRead(TryReadConfigText(ConfigFilePath()), out var requestedIconGroup);
            var plan = ConfigReloadPlanner.For(
                configState == IconGroupConfigState.Present,
                requestedIconGroup,
                IconManager.CurrentGroup,
                IconManager.RequestedGroupConfigured,
                IconManager.RequestedGroup,
                _opacityMultiplier.Value,
                _iconScaleMultiplier.Value);
            if (plan.QueueIconGroup)
            {
                // Passes true for existence because the file was just read. Decide then maps the
                // parsed state, and ValueFor supplies the default when needed.
                ItemMarker.RequestIconGroupReload(IconGroupConfigSource.ValueFor(
                    IconGroupConfigSource.Decide(true, configState),
                    requestedIconGroup,
                    IconGroupSelection.DefaultGroup));
            }
            ItemMarker.RequestMarkerVisualMultipliers(plan.OpacityMultiplier, plan.IconScaleMultiplier);
        }

        /// <summary>
        /// Returns null for a null or empty path and for any read exception; callers treat null as
        /// absent text.
        /// </summary>
        private static string TryReadConfigText(string path)
        {
            try
            {
                return string.IsNullOrEmpty(path) ? null : System.IO.File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void PrepareConfigHotReload()
        {
            // Primes the coordinator before the first poll, then logs the path and the gate's poll
            // interval.
            _configHotReload.Prime();
            var configPath = ConfigFilePath();
            Logs.LogInfo(
                "[DIAG] config hot reload armed: polling '" + configPath + "' every "
                + ConfigHotReloadGate.PollIntervalSeconds.ToString("0.0") + "s; a saved value is picked up within a poll or two.");
        }

        /// <summary>
        /// Called from outside with a time value. It does nothing before Load has set Instance and
        /// the coordinator. Exceptions from polling or from Config.Reload go to ReportFailure
        /// instead of reaching the caller.
        /// </summary>
        internal static void PollConfigReload(float now)
        {
            var plugin = Instance;
            if (plugin?._configHotReload == null) return;
            try
            {
                plugin._configHotReload.Poll(now, plugin.ReloadConfigFile);
            }
            catch (Exception exception)
            {
                plugin._configHotReload.ReportFailure(exception);
            }
        }

        private void ReloadConfigFile()
        {
            // BepInEx re-reads the file and raises ConfigReloaded, which reaches
            // OnConfigFileReloaded.
            Config.Reload();
        }

        internal static void CompleteConfigHotReload(bool applied)
        {
            // Reports the policy's current multipliers, so the completion report uses the values
            // actually in effect; it is a no-op before Load.
            Instance?._configHotReload?.CompleteApply(
                applied,
                MarkerVisualPolicy.OpacityMultiplier,
                MarkerVisualPolicy.IconScaleMultiplier);
        }

        private string ConfigFilePath()
        {
            try
            {
                // Returns null when Config is null or when reading the path throws.
                return Config?.ConfigFilePath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsSetting(ConfigDefinition definition, string section, string key)
        {
            // Both section and key must match, ignoring case; for example
            // "markers"/"opacitymultiplier" matches.
            return string.Equals(definition.Section, section, StringComparison.OrdinalIgnoreCase)
                && string.Equals(definition.Key, key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
