/*
 * Runs a portal-picking mode on the large minimap and the Harmony patches around it. Enter records
 * the source portal (or, without one, the player's position), asks PortalDirectory for the portal
 * list, opens the large map and builds two pins per reachable portal: a generated Badge background
 * and a portal icon on top. While active, Tick exits when the map leaves Large mode and keeps the
 * pins on top, FixSizes resizes them with hover and pulse effects, and HandleClick either warps to
 * the nearest clicked portal or, in view-only mode, just names it. All of this shares the static
 * pin tables, which RemovePins clears together and BuildPins refills together. The patches
 * register RPCs at game start, can make TeleportWorld.HaveTarget true, and swap two teleport
 * timing constants for option-dependent calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Portal
{
    public static class WarpMap
    {
        public static bool Active { get; private set; }

        /// <summary>
        /// Set to five seconds after a warp; until then Tick will not auto-enter the mode again.
        /// </summary>
        public static float CooldownUntil;
        /// <summary>
        /// Landing offset in front of the target portal, taken from the source portal's
        /// m_exitDistance only when that is positive, else 1.
        /// </summary>
        static float _sourceExit = 1f;
        static string _sourceName = string.Empty;
        /// <summary>
        /// Copied from the source's m_allowAllItems and handed to Rules.CanTeleport; false when
        /// there is no source.
        /// </summary>
        static bool _sourceAllowAll;
        /// <summary>
        /// True only when entered without a source and WarpAnywhere is off; clicks then show a
        /// message instead of warping.
        /// </summary>
        static bool _viewOnly;
        static bool _hasSource;
        static Vector3 _sourcePos;
        /// <summary>
        /// Maps each icon pin to its portal; badge pins are never keys, so hit tests and sizing
        /// iterate this.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, PortalInfo> _pins = new Dictionary<Minimap.PinData, PortalInfo>();
        static readonly List<Minimap.PinData> _badges = new List<Minimap.PinData>();
        /// <summary>
        /// Badge then icon for each portal, in build order, so BringToFront raises each badge just
        /// before its icon.
        /// </summary>
        static readonly List<Minimap.PinData> _drawOrder = new List<Minimap.PinData>();
        /// <summary>
        /// Every pin of this mode, badges and icons, for IsWarpPin lookups.
        /// </summary>
        static readonly HashSet<Minimap.PinData> _warpSet = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Icon pin to its badge; missing when the badge AddPin returned null.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, Minimap.PinData> _badgeOf = new Dictionary<Minimap.PinData, Minimap.PinData>();
        /// <summary>
        /// Per-icon hover multiplier, eased between 1 and 1.3; absent means 1.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, float> _hoverScale = new Dictionary<Minimap.PinData, float>();
        /// <summary>
        /// Icon pins whose portal name equals the source portal's text; these pulse.
        /// </summary>
        static readonly HashSet<Minimap.PinData> _linked = new HashSet<Minimap.PinData>();
        static Minimap.PinData _hovered;
        /// <summary>
        /// Keeps Tick from retrying source-less entry more than once while the large map stays
        /// open; reset when the map leaves Large mode.
        /// </summary>
        static bool _anywhereTried;
        static bool _subscribed;
        /// <summary>
        /// AddPin argument template built once from the reflected parameter list.
        /// </summary>
        static object[] _addPinArgs;
        /// <summary>
        /// PinSig of the list the current pins were built from, compared on directory updates.
        /// </summary>
        static long _builtSig;

        public static bool ViewOnly { get { return Active && _viewOnly; } }
        public static bool Selecting { get { return Active && _hasSource; } }

        static readonly MethodInfo M_addPin = AccessTools.Method(typeof(Minimap), "AddPin");
        static readonly MethodInfo M_screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        static readonly MethodInfo M_pinRadius = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius");
        /// <summary>
        /// The typed delegates may be null; ScreenToWorld and PinRadius then fall back to
        /// MethodInfo.Invoke.
        /// </summary>
        static readonly Func<Minimap, Vector3, Vector3> D_screenToWorld = Fast.Method<Func<Minimap, Vector3, Vector3>>(M_screenToWorld);
        static readonly Func<Minimap, float> D_pinRadius = Fast.Method<Func<Minimap, float>>(M_pinRadius);

        static Vector3 ScreenToWorld(Minimap m, Vector3 p)
        {
            return D_screenToWorld != null ? D_screenToWorld(m, p) : (Vector3)M_screenToWorld.Invoke(m, new object[] { p });
        }
        static float PinRadius(Minimap m)
        {
            return D_pinRadius != null ? D_pinRadius(m) : (float)M_pinRadius.Invoke(m, null);
        }

        /// <summary>
        /// Portals without a name get a fixed placeholder label.
        /// </summary>
        public static string DisplayName(PortalInfo w)
        {
            if (w == null) return string.Empty;
            return string.IsNullOrEmpty(w.Name) ? "이름 없는 포탈" : w.Name;
        }

        /// <summary>
        /// Fills the template by position: slot 0 (position) and slot 2 (name) stay null and are
        /// set per call, slot 1 is PinType.Icon4, slots 3 and 4 are false, and any further
        /// parameter gets its declared default or the zero value of its type. Each call works on a
        /// clone so the cached template is not changed.
        /// </summary>
        static Minimap.PinData AddPin(Vector3 pos, string name)
        {
            if (_addPinArgs == null)
            {
                ParameterInfo[] ps = M_addPin.GetParameters();
                object[] d = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    switch (i)
                    {
                        case 0: d[i] = null; break;
                        case 1: d[i] = Minimap.PinType.Icon4; break;
                        case 2: d[i] = null; break;
                        case 3: d[i] = false; break;
                        case 4: d[i] = false; break;
                        default:
                            // ParameterInfo.DefaultValue is DBNull when no default exists, so that
                            // case falls to the zero value (Activator.CreateInstance for value
                            // types, null otherwise).
                            d[i] = (ps[i].HasDefaultValue && ps[i].DefaultValue != null && !(ps[i].DefaultValue is DBNull))
                                ? ps[i].DefaultValue
                                : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                            break;
                    }
                }
                _addPinArgs = d;
            }
            object[] args = (object[])_addPinArgs.Clone();
            args[0] = pos;
            args[2] = name;
            return (Minimap.PinData)M_addPin.Invoke(Minimap.instance, args);
        }

        static readonly Dictionary<int, Sprite> _iconCache = new Dictionary<int, Sprite>();

        /// <summary>
        /// Looks up the Piece icon of the given prefab, falling back to the "portal_wood" prefab's
        /// icon. Exceptions are swallowed and a null result is not cached, so a lookup that fails
        /// before ZNetScene exists is retried on the next call.
        /// </summary>
        static Sprite PortalIcon(int prefab)
        {
            Sprite icon;
            if (_iconCache.TryGetValue(prefab, out icon) && icon != null)
                return icon;
            icon = null;
            try
            {
                if (ZNetScene.instance != null)
                {
                    GameObject pg = ZNetScene.instance.GetPrefab(prefab);
                    Piece pc = pg != null ? pg.GetComponent<Piece>() : null;
                    if (pc != null) icon = pc.m_icon;
                }
                if (icon == null && ZNetScene.instance != null)
                {
                    GameObject pg = ZNetScene.instance.GetPrefab("portal_wood");
                    Piece pc = pg != null ? pg.GetComponent<Piece>() : null;
                    if (pc != null) icon = pc.m_icon;
                }
            }
            catch { }
            if (icon != null) _iconCache[prefab] = icon;
            return icon;
        }

        /// <summary>
        /// Removes every badge and icon from the minimap, ignoring per-pin failures, and clears all
        /// pin tables and the hovered pin together so none refer to removed pins.
        /// </summary>
        static void RemovePins()
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in _pins.Keys)
                {
                    try { Minimap.instance.RemovePin(pin); } catch { }
                }
                foreach (Minimap.PinData bg in _badges)
                {
                    try { Minimap.instance.RemovePin(bg); } catch { }
                }
            }
            _pins.Clear();
            _badges.Clear();
            _badgeOf.Clear();
            _linked.Clear();
            _hoverScale.Clear();
            _hovered = null;
            _drawOrder.Clear();
            _warpSet.Clear();
        }

        /// <summary>
        /// Combines source position and name with one term per portal (position, name, prefab) and
        /// the count. Portal terms are added rather than chained, so the same portals in a
        /// different order give the same value.
        /// </summary>
        static long PinSig(List<PortalInfo> list)
        {
            long h = 17;
            h = h * 31 + (_hasSource ? _sourcePos.GetHashCode() : 1);
            h = h * 31 + (_sourceName ?? string.Empty).GetHashCode();
            foreach (PortalInfo w in list)
                h += (w.Pos.GetHashCode() * 31L + (w.Name ?? string.Empty).GetHashCode()) * 31L + w.Prefab;
            return h * 31 + list.Count;
        }

        static int BuildPins()
        {
            return BuildPins(PortalDirectory.Current());
        }

        /// <summary>
        /// Rebuilds from scratch. Portals within 3 units of the source (squared distance under 9)
        /// are skipped so the source portal is not offered; a portal 2 units away gives 4 &lt; 9
        /// and is left out. The badge pin is added before the icon so it sits beneath it in
        /// _drawOrder.
        /// </summary>
        static int BuildPins(List<PortalInfo> list)
        {
            RemovePins();
            _builtSig = PinSig(list);
            Vector3 from = _hasSource ? _sourcePos
                           : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
            foreach (PortalInfo w in list)
            {
                if (_hasSource && (w.Pos - from).sqrMagnitude < 9f) continue;
                string label = DisplayName(w);
                // An empty source name never counts as linked, so unnamed portals are not all
                // marked as linked to each other.
                bool linkedHere = _sourceName.Length > 0 && w.Name == _sourceName;
                if (linkedHere) label += " (연결됨)";

                Minimap.PinData bg = AddPin(w.Pos, string.Empty);
                if (bg != null)
                {
                    bg.m_icon = Badge.Get(linkedHere);
                    bg.m_doubleSize = true;
                    _badges.Add(bg);
                    _drawOrder.Add(bg);
                    _warpSet.Add(bg);
                }

                Minimap.PinData pin = AddPin(w.Pos, label);
                if (pin != null)
                {
                    Sprite icon = PortalIcon(w.Prefab);
                    if (icon != null) pin.m_icon = icon;
                    pin.m_doubleSize = true;
                    pin.m_animate = false;
                    _pins[pin] = w;
                    if (bg != null) _badgeOf[pin] = bg;
                    if (linkedHere) _linked.Add(pin);
                    _drawOrder.Add(pin);
                    _warpSet.Add(pin);
                }
            }
            return _pins.Count;
        }

        /// <summary>
        /// Rebuilds only when nothing was built or the list's signature differs from the one the
        /// pins came from, so repeated identical updates leave the pins, hover state and sizes
        /// alone.
        /// </summary>
        static void OnDirectoryUpdated()
        {
            if (!Active) return;
            List<PortalInfo> list = PortalDirectory.Current();
            if (_pins.Count > 0 && PinSig(list) == _builtSig) return;
            BuildPins(list);
        }

        /// <summary>
        /// Returns false without a map or player, or when no portal other than the source is known.
        /// The directory handler is subscribed once for the process; RequestFromServer is sent but
        /// the list read right after is the current one, and a later update reaches
        /// OnDirectoryUpdated.
        /// </summary>
        public static bool Enter(TeleportWorld source, bool quiet = false)
        {
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (map == null || player == null) return false;
            if (!_subscribed)
            {
                PortalDirectory.Updated += OnDirectoryUpdated;
                _subscribed = true;
            }
            PortalDirectory.RequestFromServer(false);
            _hasSource = source != null;
            _viewOnly = !_hasSource && !Plugin.On(Plugin.WarpAnywhere);
            _sourcePos = _hasSource ? source.transform.position : player.transform.position;
            _sourceAllowAll = _hasSource && source.m_allowAllItems;
            _sourceExit = _hasSource && source.m_exitDistance > 0f ? source.m_exitDistance : 1f;
            _sourceName = _hasSource ? (source.GetText() ?? string.Empty) : string.Empty;
            List<PortalInfo> known = PortalDirectory.Current();
            bool anyTarget = false;
            foreach (PortalInfo w in known)
            {
                if (_hasSource && (w.Pos - _sourcePos).sqrMagnitude < 9f) continue;
                anyTarget = true;
                break;
            }
            if (!anyTarget) return false;
            // SetMapMode may not switch the mode, so it is checked again before going active.
            if (map.m_mode != Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.Large);
            if (map.m_mode != Minimap.MapMode.Large) return false;
            Active = true;
            BuildPins();
            return true;
        }

        public static void Exit()
        {
            RemovePins();
            Active = false;
        }

        /// <summary>
        /// Called per frame. Order matters: exit first when the map is gone or not Large, then
        /// raise pins, then try source-less entry, which needs WarpAnywhere or ShowOnMap, the
        /// per-opening guard and an elapsed cooldown.
        /// </summary>
        public static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null) { if (Active) Exit(); return; }
            bool large = map.m_mode == Minimap.MapMode.Large;
            if (Active && !large) Exit();
            if (!large) _anywhereTried = false;
            if (Active) BringToFront();
            if (!Active && large && (Plugin.On(Plugin.WarpAnywhere) || Plugin.On(Plugin.ShowOnMap))
                         && !_anywhereTried && Time.time >= CooldownUntil)
            {
                _anywhereTried = true;
                Enter(null, true);
            }
        }

        public static bool IsWarpPin(Minimap.PinData pin) { return pin != null && _warpSet.Contains(pin); }

        /// <summary>
        /// Cache of the last full reorder pass: pin parent, its child count, pin count and frame.
        /// </summary>
        static Transform _frontParent;
        static int _frontChildren = -1;
        static int _frontPins = -1;
        static int _frontFrame;

        /// <summary>
        /// Skips reordering while the parent, its child count and pin count match the last full
        /// pass and fewer than 30 frames have passed (and frameCount has not gone backwards).
        /// Otherwise any pin not among the last count children is moved to the end: with 50
        /// children and 10 pins, indexes below 40 are moved. Icon colours are reset to white every
        /// call either way.
        /// </summary>
        static void BringToFront()
        {
            int count = _drawOrder.Count;
            Transform firstParent = null;
            foreach (Minimap.PinData pin in _drawOrder)
            {
                if (pin != null && pin.m_uiElement != null)
                {
                    firstParent = pin.m_uiElement.parent;
                    break;
                }
            }
            int childCount = firstParent != null ? firstParent.childCount : -1;
            bool sameFrame = firstParent != null
                          && firstParent == _frontParent
                          && childCount == _frontChildren
                          && count == _frontPins
                          && (Time.frameCount - _frontFrame) < 30
                          && Time.frameCount >= _frontFrame;

            foreach (Minimap.PinData pin in _drawOrder)
            {
                if (pin == null || pin.m_uiElement == null) continue;
                if (!sameFrame)
                {
                    Transform par = pin.m_uiElement.parent;
                    if (par == null || pin.m_uiElement.GetSiblingIndex() < par.childCount - count)
                        pin.m_uiElement.SetAsLastSibling();
                }
                if (pin.m_iconElement != null && pin.m_iconElement.color != Color.white)
                    pin.m_iconElement.color = Color.white;
            }

            if (!sameFrame)
            {
                _frontParent = firstParent;
                _frontChildren = firstParent != null ? firstParent.childCount : -1;
                _frontPins = count;
                _frontFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// True when view-only and a portal pin lies under the pointer.
        /// </summary>
        public static bool ViewOnlyPinUnderCursor()
        {
            Minimap map = Minimap.instance;
            return ViewOnly && map != null && _pins.Count > 0 && PinUnderCursor(map) != null;
        }

        /// <summary>
        /// Nearest portal on the x/z plane within 1.5 times the pin interact radius; null when none
        /// is close enough or the reflected calls throw.
        /// </summary>
        static Minimap.PinData PinUnderCursor(Minimap map)
        {
            Vector3 world;
            float radius;
            try
            {
                world = ScreenToWorld(map, ZInput.pointerPosition);
                radius = PinRadius(map);
            }
            catch { return null; }

            Minimap.PinData best = null;
            float bestDist = radius * 1.5f;
            foreach (KeyValuePair<Minimap.PinData, PortalInfo> entry in _pins)
            {
                float dx = entry.Value.Pos.x - world.x;
                float dz = entry.Value.Pos.z - world.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < bestDist) { bestDist = d; best = entry.Key; }
            }
            return best;
        }

        /// <summary>
        /// Canvas cache keyed by the parent it was found for, and the inverse scale cached per
        /// frame and parent.
        /// </summary>
        static Canvas _canvas; static Transform _canvasFor;
        static float _inv = 1f; static int _invFrame = -1; static Transform _invParent;
        /// <summary>
        /// The icon is drawn at 68% of the badge size so the badge shows as a ring around it.
        /// </summary>
        const float IconInBadge = 0.68f;

        /// <summary>
        /// Returns the reciprocal of the parent's lossy scale relative to the root canvas, so a pin
        /// keeps its size when the map content is scaled: a parent at 2x the root gives 0.5.
        /// Returns NaN with no parent or canvas, and ratios near zero give 1.
        /// </summary>
        static float InvScale(RectTransform rt)
        {
            Transform p = rt.parent;
            if (p == null) return float.NaN;
            if (_invFrame == Time.frameCount && _invParent == p) return _inv;
            if (_canvas == null || _canvasFor != p)
            {
                _canvas = rt.GetComponentInParent<Canvas>(); _canvasFor = p;
            }
            Canvas c = _canvas;
            if (c == null) return float.NaN;
            float root = c.rootCanvas != null ? c.rootCanvas.transform.lossyScale.x : 1f;
            float r = root > 0f ? p.lossyScale.x / root : 1f;
            _inv = r > 0.0001f ? 1f / r : 1f;
            _invParent = p; _invFrame = Time.frameCount;
            return _inv;
        }

        /// <summary>
        /// Size and scale are written only when they differ beyond a small tolerance, avoiding a
        /// layout write each frame; a NaN inverse scale leaves localScale untouched.
        /// </summary>
        static void SetSize(Minimap.PinData pin, float size)
        {
            if (pin == null || pin.m_uiElement == null) return;
            RectTransform rt = pin.m_uiElement;
            Vector2 cur = rt.rect.size;
            if (Mathf.Abs(cur.x - size) > 0.01f) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            if (Mathf.Abs(cur.y - size) > 0.01f) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            float inv = InvScale(rt);
            if (!float.IsNaN(inv))
            {
                Vector3 want = new Vector3(inv, inv, 1f);
                if ((rt.localScale - want).sqrMagnitude > 1e-8f) rt.localScale = want;
            }
        }

        /// <summary>
        /// Does nothing unless active on the large map with pins. The base size is m_pinSizeLarge
        /// times 1.5 times the zoom scale. Hover eases at 4 units per second, so 1 to 1.3 takes
        /// about 0.075 s. Linked pins not hovered pulse by plus or minus 8%. With a full size of 40
        /// the badge gets 40 and the icon 27.2.
        /// </summary>
        internal static void FixSizes(Minimap map)
        {
            if (!Active || map == null || map.m_mode != Minimap.MapMode.Large || _pins.Count == 0) return;
            _hovered = PinUnderCursor(map);
            float zs = Meldador.Convenience.MapPinSize.ZoomScale(map);
            float iconBase = map.m_pinSizeLarge * 1.5f * zs;
            float dt = Time.unscaledDeltaTime;
            foreach (Minimap.PinData pin in _pins.Keys)
            {
                float cur;
                if (!_hoverScale.TryGetValue(pin, out cur)) cur = 1f;
                float target = pin == _hovered ? 1.3f : 1f;
                if (cur != target)
                {
                    cur = Mathf.MoveTowards(cur, target, dt * 4f);
                    _hoverScale[pin] = cur;
                }
                float pulse = (_linked.Contains(pin) && pin != _hovered)
                    ? 1f + Mathf.Sin(Time.time * 5f) * 0.08f
                    : 1f;
                float full = iconBase * cur * pulse;
                Minimap.PinData bg;
                bool hasBg = _badgeOf.TryGetValue(pin, out bg);
                SetSize(pin, hasBg ? full * IconInBadge : full);
                if (hasBg) SetSize(bg, full);
            }
        }

        /// <summary>
        /// Returns true when the click was used; false lets other handling run. The hit test
        /// matches PinUnderCursor but works on the portals directly, and a coordinate failure is
        /// logged.
        /// </summary>
        public static bool HandleClick()
        {
            Minimap map = Minimap.instance;
            if (!Active || map == null || _pins.Count == 0) return false;
            Vector3 world;
            float radius;
            try
            {
                world = ScreenToWorld(map, ZInput.pointerPosition);
                radius = PinRadius(map);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Meldador 포탈] 지도 좌표 계산 실패: " + ex.Message);
                return false;
            }
            PortalInfo best = null;
            float bestDist = radius * 1.5f;
            foreach (PortalInfo w in _pins.Values)
            {
                float dx = w.Pos.x - world.x;
                float dz = w.Pos.z - world.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < bestDist) { bestDist = d; best = w; }
            }
            if (best == null) return false;
            if (_viewOnly)
            {
                Player p = Player.m_localPlayer;
                if (p != null) p.Message(MessageHud.MessageType.Center, DisplayName(best) + " — 포탈에 들어가야 이동할 수 있습니다", 0, null);
                return true;
            }
            Warp(best);
            return true;
        }

        /// <summary>
        /// The teleport rule check runs before Exit, so a refused warp leaves the mode open.
        /// Landing is exit units in front of the portal plus one up: a portal at the origin facing
        /// +z with exit 1 gives (0, 1, 1). Without a source the exit distance comes from the
        /// target's prefab.
        /// </summary>
        static void Warp(PortalInfo w)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!Rules.CanTeleport(player, _sourceAllowAll)) return;
            Exit();
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            float exit = _hasSource ? _sourceExit : PortalDirectory.ExitDistanceOf(w.Prefab);
            Vector3 land = w.Pos + w.Rot * Vector3.forward * exit + Vector3.up;
            // Keeps Tick from reopening source-less mode while the map is still shown after the
            // warp.
            CooldownUntil = Time.time + 5f;
            player.TeleportTo(land, w.Rot, true);
            if (Game.instance != null)
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
        }
    }

    /// <summary>
    /// Two badge sprites, plain and linked, generated on first request and flagged HideAndDontSave
    /// so they persist across scene loads.
    /// </summary>
    public static class Badge
    {
        static Sprite _normal, _linked;

        public static Sprite Get(bool linked)
        {
            if (_normal == null) _normal = Make(false);
            if (_linked == null) _linked = Make(true);
            return linked ? _linked : _normal;
        }

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Integer hash of a grid point, keeping the low 16 bits and scaling them into 0..1.
        /// </summary>
        static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            uint u = (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFF);
            return u / 65535f;
        }

        /// <summary>
        /// Value noise: hashes the four surrounding grid points and blends them with smoothstep
        /// weights; x = 0.5 gives weight 0.5*0.5*(3-1) = 0.5.
        /// </summary>
        static float Smooth(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float tx = x - xi, ty = y - yi;
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            float h00 = Hash(xi, yi), h10 = Hash(xi + 1, yi), h01 = Hash(xi, yi + 1), h11 = Hash(xi + 1, yi + 1);
            float a = h00 + (h10 - h00) * tx, b = h01 + (h11 - h01) * tx;
            return a + (b - a) * ty;
        }

        /// <summary>
        /// Clamps t and always returns full alpha.
        /// </summary>
        static Color Lerp(Color a, Color b, float t)
        {
            t = Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
        }

        /// <summary>
        /// Paints a disc in bands by depth inward from the edge (R minus distance): dark edge,
        /// steel rim with grain and beads, dark gap, glow ring, dark gap, striped inner disc. For
        /// size 128: centre 63.5, R 63, rim 11.52, ring 3.584, bead radius 3.328, beads centred
        /// 56.74 from centre. outA softens the edge: a pixel at distance R gets alpha 0.5.
        /// </summary>
        public static Color32[] Pixels(int size, bool linked)
        {
            Color32[] px = new Color32[size * size];
            float c = (size - 1) / 2f;
            float R = size / 2f - 1f;
            float rim = size * 0.090f;
            float ringG = size * 0.028f;
            Color shadow = new Color(0.020f, 0.018f, 0.015f);
            Color steel = new Color(0.300f, 0.290f, 0.280f);
            Color steelDark = new Color(0.130f, 0.125f, 0.120f);
            Color steelLight = new Color(0.620f, 0.600f, 0.560f);
            Color glowA = new Color(0.600f, 0.420f, 0.200f);
            Color glowB = new Color(0.860f, 0.660f, 0.340f);
            Color lit = new Color(1.000f, 0.550f, 0.160f);
            Color litHi = new Color(1.000f, 0.860f, 0.450f);
            Color bead1 = new Color(0.170f, 0.115f, 0.070f);
            Color bead2 = new Color(0.075f, 0.050f, 0.030f);
            float beadR = size * 0.026f;
            float beadD = R - rim * 0.5f - 0.5f;
            for (int yi = 0; yi < size; yi++)
            {
                for (int xi = 0; xi < size; xi++)
                {
                    float dx = xi - c, dy = yi - c;
                    float rr = (float)Math.Sqrt(dx * dx + dy * dy);
                    float outA = Clamp01((R - rr) + 0.5f);
                    if (outA <= 0f) { px[yi * size + xi] = new Color32(0, 0, 0, 0); continue; }
                    float depth = R - rr;
                    Color col;
                    if (depth < 1.6f)
                    {
                        col = shadow;
                    }
                    else if (depth < rim)
                    {
                        // Rises from 0 to 1 and back across the rim, brightening its middle; dy/R
                        // lightens one vertical side.
                        float rimBand = (float)Math.Sin((depth - 1.6f) / (rim - 1.6f) * Math.PI);
                        float grain = Smooth(xi * 0.35f, yi * 0.35f) * 0.5f + Hash(xi, yi) * 0.5f;
                        col = Lerp(steelDark, steel, 0.45f + 0.45f * rimBand + 0.25f * (dy / R));
                        col = Lerp(col, steelLight, Clamp01(rimBand * 0.35f + (dy / R) * 0.3f - 0.1f));
                        col *= 0.86f + 0.22f * grain;
                        float fang = (float)Math.Atan2(dy, dx);
                        float step = (float)(Math.PI / 4.0);
                        // Snapping the angle to multiples of 45 degrees gives eight beads around
                        // the rim.
                        float sFang = (float)Math.Round(fang / step) * step;
                        float beadCx = c + beadD * (float)Math.Cos(sFang), beadCy = c + beadD * (float)Math.Sin(sFang);
                        float bdx = xi - beadCx, bdy = yi - beadCy;
                        float bd = (float)Math.Sqrt(bdx * bdx + bdy * bdy);
                        // Inside the bead it is shaded toward a tilted steel gradient; the
                        // 0.8-pixel band outside is darkened to 55% as an outline.
                        if (bd < beadR + 0.8f)
                        {
                            float back = Clamp01(1f - bd / beadR);
                            Color steelB = Lerp(steelDark, steelLight, 0.35f + 0.65f * Clamp01((bdy - bdx * 0.3f) / beadR * 0.5f + 0.5f));
                            col = (bd < beadR) ? Lerp(col * 0.6f, steelB, 0.35f + 0.65f * back) : col * 0.55f;
                        }
                    }
                    else if (depth < rim + 1.2f)
                    {
                        col = shadow;
                    }
                    else if (depth < rim + 1.2f + ringG)
                    {
                        float g = (float)Math.Sin((depth - (rim + 1.2f)) / ringG * Math.PI);
                        float upper = dy / R;
                        // The linked badge uses brighter orange glow colours than the plain one.
                        col = linked ? Lerp(lit, litHi, g * 0.8f) : Lerp(glowA * 0.8f, glowB, g * 0.7f + upper * 0.25f);
                    }
                    else if (depth < rim + 2.4f + ringG)
                    {
                        col = shadow;
                    }
                    else
                    {
                        // Inner disc: vertical stripes of width 0.55 times the inner radius; cn
                        // counts stripes from centre, a pixel near a whole cn value draws a dark
                        // seam, and ci gives each stripe its own noise offset and tint. Brightness
                        // falls toward the edge, and the linked badge blends orange into the outer
                        // 28%.
                        float innerR = (R - rim - 2.4f - ringG);
                        float rrn = Clamp01(rr / innerR);
                        float zw = innerR * 0.55f;
                        float cn = (xi - c) / zw + 0.5f;
                        float zcDist = Math.Abs(cn - (float)Math.Round(cn));
                        int ci = (int)Math.Floor(cn + 0.5f);
                        float flow = (float)Math.Sin((xi * 0.9f + Smooth(xi * 0.05f, yi * 0.06f + ci * 7f) * 10.0f) * 0.7f) * 0.5f + 0.5f;
                        col = Lerp(bead2, bead1, 0.55f + 0.35f * flow + (Hash(ci, 3) - 0.5f) * 0.25f);
                        if (zcDist < 0.025f) col = Lerp(col, bead2 * 0.6f, 0.85f);
                        col *= 1.05f - 0.45f * rrn * rrn;
                        float upper = dy / R;
                        col *= 0.95f + 0.12f * upper;
                        if (linked) col = Lerp(col, lit * 0.55f, Clamp01((rrn - 0.72f) / 0.28f) * 0.45f);
                    }
                    // Multiplications above can exceed 1, so channels are clamped before alpha is
                    // applied.
                    col.r = Clamp01(col.r); col.g = Clamp01(col.g); col.b = Clamp01(col.b);
                    col.a = outA;
                    px[yi * size + xi] = col;
                }
            }
            return px;
        }

        /// <summary>
        /// Uploads without mipmaps and marks the texture no longer readable after Apply; pivot is
        /// centred at 100 pixels per unit.
        /// </summary>
        static Sprite Make(bool linked)
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(Pixels(size, linked));
            tex.Apply(false, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.name = linked ? "Meldador_PortalBadgeLinked" : "Meldador_PortalBadge";
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }

    /// <summary>
    /// Registers the directory RPCs once Game has started.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    static class Patch_Game_Start
    {
        static void Postfix()
        {
            PortalDirectory.RegisterRpcs();
        }
    }

    /// <summary>
    /// Forces HaveTarget true whenever PortalLit.On is set, even when the game found no target.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
    static class Patch_TeleportWorld_HaveTarget
    {
        static void Postfix(ref bool __result)
        {
            if (!__result && PortalLit.On) __result = true;
        }
    }

    /// <summary>
    /// Replaces the first 2f and first 8f float constants in UpdateTeleport with calls to PreDelay
    /// and MinDistant; each call takes no arguments and pushes a float, as the constant did. With
    /// FastTeleport off they return 2 and 8, so behaviour is unchanged; on, a non-server client
    /// gets 1.5 and the server 0. A warning is logged when either constant is not found.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    static class Patch_Player_UpdateTeleport_Fast
    {
        public static float PreDelay() { return Plugin.On(Plugin.FastTeleport) ? 0f : 2f; }
        public static float MinDistant()
        {
            if (!Plugin.On(Plugin.FastTeleport)) return 8f;
            try { if (ZNet.instance != null && !ZNet.instance.IsServer()) return 1.5f; }
            catch { }
            return 0f;
        }

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo pre = HarmonyLib.AccessTools.Method(typeof(Patch_Player_UpdateTeleport_Fast), "PreDelay");
            System.Reflection.MethodInfo min = HarmonyLib.AccessTools.Method(typeof(Patch_Player_UpdateTeleport_Fast), "MinDistant");
            bool did2 = false, did8 = false;
            foreach (HarmonyLib.CodeInstruction ins in instructions)
            {
                if (ins.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && ins.operand is float)
                {
                    float v = (float)ins.operand;
                    if (!did2 && v == 2f) { ins.opcode = System.Reflection.Emit.OpCodes.Call; ins.operand = pre; did2 = true; }
                    else if (!did8 && v == 8f) { ins.opcode = System.Reflection.Emit.OpCodes.Call; ins.operand = min; did8 = true; }
                }
                yield return ins;
            }
            if (!did2 || !did8)
                UnityEngine.Debug.LogWarning("[Meldador 포탈] 빠른 이동: 대기 시간 상수를 찾지 못했습니다 (2초 " + did2 + ", 8초 " + did8 + "). 게임 버전이 다를 수 있습니다.");
        }
    }

}
