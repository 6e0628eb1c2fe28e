/*
 * Harmony patches for player conveniences: hand items shown while swimming, automatic repair at a
 * crafting station, full material drops, scaled plant growth, cached and precompressed map saving,
 * contained slow-update errors and pickup of removed-piece loot. Most transpilers swap a call or
 * field load for a static method that takes the same stack value and returns the same type, so the
 * IL stays balanced. UpdateRepair sets the shared Auto flag, which the RepairOneItem replacement
 * reads to skip per-item effects. RemovedLoot needs Mark before a piece drops its resources, and
 * Tick each frame afterwards, to collect them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Convenience
{
    // === 수영 중에도 들고 있는 아이템(검·방패·도끼·장대 등) 표시 ===
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    static class Patch_Humanoid_UpdateEquipment
    {
        static readonly MethodInfo M_hide = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.HideHandItems), new[] { typeof(bool), typeof(bool) });

        /// <summary>
        /// Replaces the instance call in UpdateEquipment. The Humanoid and both flags are already
        /// on the stack in that order. For players with both options on, it returns false without
        /// hiding anything.
        /// </summary>
        public static bool HideHandItems(Humanoid h, bool onlyRightHand, bool animation)
        {
            if (PlayerModule.PlayerOn.Value && PlayerModule.KeepItemsSwimming.Value && h.IsPlayer())
                return false;     // 안 숨김 → 수영 중에도 메인/보조 아이템이 손에 보임
            return h.HideHandItems(onlyRightHand, animation);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var repl = AccessTools.Method(typeof(Patch_Humanoid_UpdateEquipment), nameof(HideHandItems));
            int hits = 0;
            foreach (var c in instructions)
            {
                // Every matching call is replaced, turning callvirt into a static call with the
                // same arguments.
                if (c.Calls(M_hide))
                {
                    c.opcode = OpCodes.Call;
                    c.operand = repl;
                    hits++;
                }
                yield return c;
            }
            if (hits == 0) Plugin.Log.LogWarning("수영 중 장비 유지: Humanoid.UpdateEquipment 에서 HideHandItems 를 찾지 못했습니다.");
        }
    }

    // === 자동 수리 — 작업대에 있으면 내구도를 자동으로 회복 (우클릭 반복과 동일한 결과, 사운드·이펙트는 최초 1회만) ===
    [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
    static class Patch_InventoryGui_RepairOneItem
    {
        static readonly MethodInfo M_create = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));

        public static GameObject[] Create(EffectList list, Vector3 pos, Quaternion rot, Transform parent, float scale, int variant, ZDOID id)
        {
            // Returns null in place of created objects during an automatic repair tick, so nothing
            // spawns for each item.
            if (Patch_InventoryGui_UpdateRepair.Auto) return null;   // 고친 이펙트 만들기만 생략
            return list.Create(pos, rot, parent, scale, variant, id);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var repl = AccessTools.Method(typeof(Patch_InventoryGui_RepairOneItem), nameof(Create));
            foreach (var c in instructions)
            {
                if (c.Calls(M_create))
                {
                    c.opcode = OpCodes.Call;
                    c.operand = repl;
                }
                yield return c;
            }
        }
    }

    // 작업대 곁에 있으면 고칠 수 있는 장비를 한 틱에 모두 고친다.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
    static class Patch_InventoryGui_UpdateRepair
    {
        static readonly MethodInfo M_repairOne = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        static readonly MethodInfo M_haveRepairable = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
        /// <summary>
        /// Open-instance delegates are built on first use. If creation fails they stay null and the
        /// reflected MethodInfo is invoked instead.
        /// </summary>
        static System.Func<InventoryGui, bool> _haveRepairable;
        static System.Action<InventoryGui> _repairOne;
        /// <summary>
        /// Set before trying, so a failed build is not retried on every call.
        /// </summary>
        static bool _delegatesTried;
        /// <summary>
        /// True only inside Prefix's repair loop; the RepairOneItem patch reads it to skip per-item
        /// effects.
        /// </summary>
        public static bool Auto;
        static readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        static bool HaveRepairable(InventoryGui g)
        {
            if (!_delegatesTried) MakeDelegates();
            return _haveRepairable != null ? _haveRepairable(g) : (bool)M_haveRepairable.Invoke(g, null);
        }

        static void RepairOne(InventoryGui g)
        {
            if (!_delegatesTried) MakeDelegates();
            if (_repairOne != null) _repairOne(g);
            else M_repairOne.Invoke(g, null);
        }

        static void MakeDelegates()
        {
            _delegatesTried = true;
            try { if (M_haveRepairable != null) _haveRepairable = (System.Func<InventoryGui, bool>)System.Delegate.CreateDelegate(typeof(System.Func<InventoryGui, bool>), M_haveRepairable); } catch { }
            try { if (M_repairOne != null) _repairOne = (System.Action<InventoryGui>)System.Delegate.CreateDelegate(typeof(System.Action<InventoryGui>), M_repairOne); } catch { }
        }

        /// <summary>
        /// Runs before vanilla UpdateRepair, which still runs afterwards. Each pass repairs one
        /// item and stops once nothing is repairable or the worn count fails to drop. For example,
        /// three worn items give three repairs and the fourth check ends the loop, with 64 as a
        /// hard cap.
        /// </summary>
        static void Prefix(InventoryGui __instance)
        {
            if (!PlayerModule.PlayerOn.Value || !PlayerModule.AutoRepair.Value) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var st = p.GetCurrentCraftingStation();
            if (st == null) return;
            int repairedCount = 0;
            // Reset in finally so an exception cannot leave effects suppressed for manual repairs.
            Auto = true;     // 이번 틱 고칠 것이 남아 있는 동안 바닐라의 이펙트 비용을 줄임
            try
            {
                for (int guard = 0; guard < 64; guard++)
                {
                    if (!HaveRepairable(__instance)) break;
                    int worn = CountWorn(p);
                    RepairOne(__instance);
                    // Without this, a repair that makes no progress would be attempted 64 times.
                    if (CountWorn(p) >= worn) break;          // 고쳐지지 않았으면 더 돌지 않음
                    repairedCount++;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("자동 수리: " + e.Message); }
            finally { Auto = false; }
            // One done effect per tick, however many items were repaired; Auto is already false
            // here.
            if (repairedCount > 0)
                // 한 틱에 여러 개여도 자동 기능의 완료 소리는 한 번만 낸다.
                st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default);
        }

        static int CountWorn(Player p)
        {
            _worn.Clear();
            p.GetInventory().GetWornItems(_worn);
            return _worn.Count;
        }
    }

    // === 재료 전부 반환 — 플레이어가 놓지 않은 조각과 회수 제외 재료도 돌려줌 ===
    [HarmonyPatch(typeof(Piece), "DropResources")]
    static class Patch_Piece_DropResources
    {
        static readonly MethodInfo M_placed = AccessTools.Method(typeof(Piece), nameof(Piece.IsPlacedByPlayer));
        static readonly FieldInfo F_recover = AccessTools.Field(typeof(Piece.Requirement), nameof(Piece.Requirement.m_recover));

        /// <summary>
        /// Replaces the IsPlacedByPlayer call; with AlwaysDropResources on, every piece drops as if
        /// a player placed it.
        /// </summary>
        public static bool PlacedByPlayer(Piece p)
        {
            if (PlayerModule.AlwaysDropResources.Value) return true;
            return p.IsPlacedByPlayer();
        }

        /// <summary>
        /// Replaces each m_recover load. The Requirement already on the stack becomes the argument,
        /// so excluded requirements are returned when AlwaysDropExcluded is on.
        /// </summary>
        public static bool Recover(Piece.Requirement r)
        {
            if (PlayerModule.AlwaysDropExcluded.Value) return true;
            return r.m_recover;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var replPlaced = AccessTools.Method(typeof(Patch_Piece_DropResources), nameof(PlacedByPlayer));
            var replRecover = AccessTools.Method(typeof(Patch_Piece_DropResources), nameof(Recover));
            int placedHits = 0, recoverHits = 0;
            foreach (var c in instructions)
            {
                if (c.Calls(M_placed))
                {
                    c.opcode = OpCodes.Call;
                    c.operand = replPlaced;
                    placedHits++;
                }
                else if (c.LoadsField(F_recover))
                {
                    // A static call that consumes the Requirement reference leaves a bool on the
                    // stack, just as the ldfld did.
                    c.opcode = OpCodes.Call;
                    c.operand = replRecover;
                    recoverHits++;
                }
                yield return c;
            }
            // Logged as placed/recover counts; for example, (1/0) means only the placement check
            // was replaced.
            if (placedHits == 0 || recoverHits == 0)
                Plugin.Log.LogWarning("재료 반환: Piece.DropResources 패치 일부를 적용하지 못했습니다. (" + placedHits + "/" + recoverHits + ")");
        }
    }

    [HarmonyPatch(typeof(Plant), "GetGrowTime")]
    static class Patch_Plant_GetGrowTime
    {
        /// <summary>
        /// While the world is not ready the grow time is the largest float, so no plant reaches it.
        /// Otherwise the time is divided by the multiplier: a vanilla 4000 with factor 2 becomes
        /// 2000.
        /// </summary>
        static void Postfix(ref float __result)
        {
            if (!Shared.WorldReady) { __result = float.MaxValue; return; }
            float m = ProdGrowth.Mult(ProdCfg.PlantGrowMult);
            if (m != 1.0f) __result = __result / m;
        }
    }

    // === 지도 빠른 저장 — 바닐라와 같은 형식의 지도 데이터를 만들되, 내용이 그대로면 캐시를 돌려줌 ===
    //   탐색 비트·핀·공개 여부로 키를 만들어 비교하고, 필요하면 별도 스레드에서 미리 압축해 둡니다.
    [HarmonyPatch(typeof(Minimap), "GetMapData")]
    static class Patch_Minimap_GetMapData_Fast
    {
        /// <summary>
        /// Private Minimap state read by reflection; Ready requires every lookup here to have
        /// succeeded.
        /// </summary>
        static readonly FieldInfo F_explored = AccessTools.Field(typeof(Minimap), "m_explored");
        static readonly FieldInfo F_others = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        static readonly FieldInfo F_pins = AccessTools.Field(typeof(Minimap), "m_pins");
        static readonly FieldInfo F_author = AccessTools.Field(typeof(Minimap.PinData), "m_author");
        /// <summary>
        /// Word buffers used by Prefix on the calling thread; the background job uses its own _jobA
        /// and _jobB.
        /// </summary>
        static int[] _bitsA, _bitsB;
        static byte[] _raw;
        /// <summary>
        /// Holds the last built map data, with _cachedKey as its hash; Prefix hands out only clones
        /// of it.
        /// </summary>
        internal static byte[] _cached;
        static long _cachedKey;
        /// <summary>
        /// Initial capacity hint; afterwards it holds the length of the last built result.
        /// </summary>
        static int _lastPacked = 262144;   // 다음 gzip이 담아둘 공간에 대한 힌트
        /// <summary>
        /// Set on the first exception in Prefix and never cleared here. This makes Ready false, so
        /// vanilla saving takes over.
        /// </summary>
        static bool _failed;

        static string Author(Minimap.PinData p)
        {
            var v = F_author != null ? F_author.GetValue(p) : null;
            return v != null ? v.ToString() : string.Empty;
        }

        /// <summary>
        /// The second bit set must cover at least as many bits as the explored set, since Build
        /// reads len bits from both.
        /// </summary>
        static bool Read(Minimap m, out System.Collections.BitArray exp, out System.Collections.BitArray oth, out List<Minimap.PinData> pins)
        {
            exp = F_explored.GetValue(m) as System.Collections.BitArray;
            oth = F_others.GetValue(m) as System.Collections.BitArray;
            pins = F_pins.GetValue(m) as List<Minimap.PinData>;
            return exp != null && oth != null && pins != null && oth.Length >= exp.Length;
        }

        static bool Ready()
        {
            return !_failed && F_author != null && F_explored != null && F_others != null && F_pins != null && ZNet.instance != null;
        }

        /// <summary>
        /// Packs each BitArray into ints at 32 bits per element, reusing the arrays while the
        /// length still matches; for example, 100 bits need (100+31)/32 = 4 ints.
        /// </summary>
        static void Copy(System.Collections.BitArray src, System.Collections.BitArray sec, ref int[] s, ref int[] o)
        {
            int ns = (src.Length + 31) / 32, no = (sec.Length + 31) / 32;
            if (s == null || s.Length != ns) s = new int[ns];
            if (o == null || o.Length != no) o = new int[no];
            src.CopyTo(s, 0);
            sec.CopyTo(o, 0);
        }

        /// <summary>
        /// Mixes texture size, bit count, both bit sets and every saved pin field into one 64-bit
        /// value using xor-then-multiply steps. Pins with m_save false are skipped, as in Tail.
        /// Equal keys are treated as identical output, so any field that Tail writes must also be
        /// hashed here.
        /// </summary>
        static long Key(Minimap m, int len, int[] A, int[] B, List<Minimap.PinData> pins, bool pub)
        {
            long h = 1469598103934665603L;
            h = (h ^ m.m_textureSize) * 1099511628211L;
            h = (h ^ len) * 1099511628211L;
            int n = (len + 31) / 32;
            for (int i = 0; i < n; i++) h = (h ^ A[i]) * 1099511628211L;
            // The second set's words are offset by a constant before mixing, and only the first n
            // words count, matching the len bits that Build expands.
            for (int i = 0; i < n && i < B.Length; i++) h = (h ^ (B[i] + 0x5BD1E995)) * 1099511628211L;
            foreach (var p in pins)
            {
                if (p == null || !p.m_save) continue;
                h = (h ^ (p.m_name ?? string.Empty).GetHashCode()) * 1099511628211L;
                h = (h ^ p.m_pos.GetHashCode()) * 1099511628211L;
                h = (h ^ (int)p.m_type) * 1099511628211L;
                h = (h ^ (p.m_checked ? 1 : 2)) * 1099511628211L;
                h = (h ^ p.m_ownerID) * 1099511628211L;
                h = (h ^ Author(p).GetHashCode()) * 1099511628211L;
            }
            return (h ^ (pub ? 7 : 11)) * 1099511628211L;
        }

        // 저장할 핀: 이름·좌표·종류·체크·소유자 ID·작성자, 끝에 공개 여부
        static byte[] Tail(List<Minimap.PinData> pins, bool pub)
        {
            // The count of saved pins is written first, so the list is walked twice with the same
            // filter.
            var pkg = new ZPackage();
            int n = 0;
            foreach (var p in pins)
                if (p != null && p.m_save) n++;
            pkg.Write(n);
            foreach (var p in pins)
            {
                if (p == null || !p.m_save) continue;
                pkg.Write(p.m_name);
                pkg.Write(p.m_pos);
                pkg.Write((int)p.m_type);
                pkg.Write(p.m_checked);
                pkg.Write(p.m_ownerID);
                pkg.Write(Author(p));
            }
            pkg.Write(pub);
            return pkg.GetArray();
        }

        /// <summary>
        /// Lays out a 4-byte little-endian size, one byte per bit for each set, then the pin tail,
        /// and gzips the result. With len 1000 the raw buffer holds 2004 bytes plus the tail. raw
        /// is reused when large enough, so bytes past total may be stale, but they are never
        /// compressed.
        /// </summary>
        static byte[] Build(int size, int len, int[] A, int[] B, byte[] tail, ref byte[] raw, int guess)
        {
            // 텍스처 크기, 탐색 비트 두 벌(한 칸에 한 바이트), 핀 목록 순서. 버퍼는 다시 씀
            int total = 4 + len * 2 + tail.Length;
            if (raw == null || raw.Length < total) raw = new byte[total];
            var a = raw;
            a[0] = (byte)size; a[1] = (byte)(size >> 8); a[2] = (byte)(size >> 16); a[3] = (byte)(size >> 24);
            Expand(A, a, 4, len);
            Expand(B, a, 4 + len, len);
            System.Buffer.BlockCopy(tail, 0, a, 4 + len * 2, tail.Length);
            // gzip. 레벨은 Fastest.
            var ms = new System.IO.MemoryStream(System.Math.Max(4096, guess + guess / 4));
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true))
                gz.Write(a, 0, total);
            int glen = (int)ms.Length;
            // GetBuffer returns the backing array without copying, so only the first glen bytes
            // are copied out.
            var gb = ms.GetBuffer();
            var outb = new byte[8 + glen];     // 머리 8바이트(첫 바이트 8, 4~7번째 압축 길이) + 압축 본문
            outb[0] = 8;
            outb[4] = (byte)glen; outb[5] = (byte)(glen >> 8); outb[6] = (byte)(glen >> 16); outb[7] = (byte)(glen >> 24);
            System.Buffer.BlockCopy(gb, 0, outb, 8, glen);
            return outb;
        }

        /// <summary>
        /// Writes one byte, 0 or 1, per bit, least significant bit first; all-ones and all-zero
        /// words take a fast path.
        /// </summary>
        static void Expand(int[] bits, byte[] dst, int off, int len)
        {
            int words = len >> 5;
            for (int wi = 0; wi < words; wi++)
            {
                int w = bits[wi];
                int o = off + (wi << 5);
                if (w == -1) { for (int k = 0; k < 32; k++) dst[o + k] = 1; continue; }
                if (w == 0)  { System.Array.Clear(dst, o, 32); continue; }
                for (int k = 0; k < 32; k++) dst[o + k] = (byte)((w >> k) & 1);
            }
            // Handles the trailing bits of a partial word. C# masks int shift counts to five bits,
            // so shifting by i equals shifting by i mod 32; for example, bit 37 comes from word 1
            // shifted by 5.
            for (int i = words << 5; i < len; i++) dst[off + i] = (byte)((bits[i >> 5] >> i) & 1);
        }

        // 지도 데이터를 별도 스레드에서 미리 압축해 두는 작업
        sealed class Job
        {
            /// <summary>
            /// Key of the map state the job was built for; Prefix adopts Result only when it equals
            /// the current key.
            /// </summary>
            public long Key;
            public int Len, Size;
            public int[] A, B;
            public byte[] Tail;
            /// <summary>
            /// Volatile so the main thread sees completion written by the pool thread; it is set
            /// after Result or Error.
            /// </summary>
            public volatile bool Done;
            public byte[] Result;
            public System.Exception Error;
            /// <summary>
            /// Lets Prefix and Clear wait up to three seconds; Close disposes it only once Done is
            /// true.
            /// </summary>
            public readonly System.Threading.ManualResetEvent Signal = new System.Threading.ManualResetEvent(false);
        }

        static Job _job;
        /// <summary>
        /// Bit arrays handed to the running job. Clear drops them if the job is still running, so
        /// the next Copy allocates fresh ones.
        /// </summary>
        static int[] _jobA, _jobB;
        static byte[] _jobRaw;

        // 내용이 캐시와 다르면 별도 스레드에서 미리 압축을 시작한다
        internal static void Prebuild(Minimap m)
        {
            if (!Ready() || m == null) return;
            // Only one job runs at a time; a call while the previous job is busy does nothing.
            if (_job != null && !_job.Done) return;     // 이전 작업 진행 중
            try
            {
                if (!Read(m, out var exp, out var oth, out var pins)) return;
                Copy(exp, oth, ref _jobA, ref _jobB);
                bool pub = ZNet.instance.IsReferencePositionPublic();
                int len = exp.Length;
                long key = Key(m, len, _jobA, _jobB, pins, pub);
                if (_cached != null && key == _cachedKey) return;
                Close(_job);
                var j = new Job { Key = key, Len = len, Size = m.m_textureSize, A = _jobA, B = _jobB, Tail = Tail(pins, pub) };
                // Read on this thread and captured, so the worker never reads _lastPacked itself.
                int guess = _lastPacked;
                _job = j;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    var raw = _jobRaw;
                    try
                    {
                        j.Result = Build(j.Size, j.Len, j.A, j.B, j.Tail, ref raw, guess);
                        _jobRaw = raw;
                    }
                    catch (System.Exception ex) { j.Error = ex; }
                    // Done is set even on failure so waiters and Close are not held up; Error then
                    // tells Prefix to ignore the job.
                    j.Done = true;
                    try { j.Signal.Set(); } catch { /* 이미 핸들이 닫혔으면 무시 */ }
                });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("지도 미리 저장 준비 실패: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces GetMapData unless a reflected field is missing, Read fails or an exception
        /// occurs. Returning false skips vanilla and hands back __result.
        /// </summary>
        static bool Prefix(Minimap __instance, ref byte[] __result)
        {
            if (!Ready()) return true;
            try
            {
                if (!Read(__instance, out var exp, out var oth, out var pins)) return true;
                int len = exp.Length;
                Copy(exp, oth, ref _bitsA, ref _bitsB);
                bool pub = ZNet.instance.IsReferencePositionPublic();
                long key = Key(__instance, len, _bitsA, _bitsB, pins, pub);

                // 미리 만들어 둔 결과 확인
                var j = _job;
                // A job for the same key is awaited for up to three seconds. If it finishes
                // cleanly its result becomes the cache; otherwise the data is built synchronously
                // below and the job stays in place.
                if (j != null && j.Key == key)
                {
                    if (!j.Done) j.Signal.WaitOne(3000);
                    if (j.Done && j.Error == null && j.Result != null)
                    {
                        _cached = j.Result;
                        _cachedKey = key;
                        _lastPacked = j.Result.Length;
                        _job = null;
                        Close(j);
                    }
                }
                if (_cached != null && key == _cachedKey)
                {
                    // A clone, so later changes to the returned array cannot alter the cache.
                    __result = (byte[])_cached.Clone();
                    return false;
                }

                // Built on the calling thread with _raw, separate from the job's buffers.
                var data = _cached = Build(__instance.m_textureSize, len, _bitsA, _bitsB, Tail(pins, pub), ref _raw, _lastPacked);
                _cachedKey = key;
                _lastPacked = data.Length;
                __result = (byte[])data.Clone();
                return false;
            }
            catch (System.Exception e)
            {
                _failed = true;   // 한 번 실패하면 바닐라 방식으로 계속 저장
                Plugin.Log.LogWarning("지도 빠른 저장 실패, 바닐라 방식으로 저장합니다: " + e.Message);
                return true;
            }
        }
        /// <summary>
        /// Drops the cache and buffers. If a job is still running after the wait, its handle is
        /// left open and only its arrays are detached.
        /// </summary>
        internal static void Clear()
        {
            var j = _job;
            if (j != null && !j.Done)
            {
                // 배열을 작업 스레드에 넘겼으므로, 끝나기 전에 다시 쓰면 지도 데이터가 깨집니다.
                try { j.Signal.WaitOne(3000); } catch { }
            }
            if (j != null && !j.Done)
            {
                // 아직 끝나지 않았으면 핸들을 닫지 않고 배열만 새로 만들어 이전 스레드의 작업에 영향을 주지 않습니다.
                _jobA = null; _jobB = null;
            }
            else Close(j);
            _cached = null;
            _job = null;
            _raw = null;
            _jobRaw = null;
        }

        /// <summary>
        /// Closes only finished jobs, so the worker's Set never runs against a handle closed here
        /// while it is still working.
        /// </summary>
        static void Close(Job j)
        {
            if (j == null || !j.Done) return;
            try { j.Signal.Close(); } catch { /* 이미 핸들이 닫혔으면 무시 */ }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    static class Patch_Player_HaveRequirements_Piece
    {
        // Hands the instructions to CraftChests.Replace together with a label naming this method.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) => CraftChests.Replace(i, "Player.HaveRequirements(Piece)", true, true, false, false);
    }

    // 벌통이 생길 때 생산 설정을 적용한다.
    [HarmonyPatch(typeof(Beehive), "Awake")]
    static class ProdPatch_Beehive_Awake
    {
        /// <summary>
        /// Apply runs before vanilla Awake; a failure is reported through ProdSmelter.LogOnce and
        /// swallowed so Awake still runs.
        /// </summary>
        static void Prefix(Beehive __instance) { try { ProdBeehive.Apply(__instance); } catch (System.Exception e) { ProdSmelter.LogOnce("Beehive.Awake", e); } }
    }

    [HarmonyPatch]
    static class Patch_SlowUpdate_Guard
    {
        /// <summary>
        /// At most 20 distinct errors are logged; after that, new ones are still swallowed but not
        /// logged.
        /// </summary>
        const int MaxLogs = 20;
        static readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// Only methods that resolve are patched, so a missing SUpdate on either type is skipped.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var a = AccessTools.Method(typeof(Plant), "SUpdate");
            if (a != null) yield return a;
            var b = AccessTools.Method(typeof(StaticPhysics), "SUpdate");   // 부유물·낙하물
            if (b != null) yield return b;
        }

        // 오브젝트 하나의 예외가 갱신 루프 전체를 멈추지 않도록 삼키고, 같은 오류는 한 번만 기록합니다.
        static System.Exception Finalizer(System.Exception __exception, object __instance)
        {
            if (__exception == null) return null;
            try
            {
                string who = "?";
                var u = __instance as UnityEngine.Object;
                if (u != null) who = u.name;
                // The key joins object name, exception type and message, so the same fault on the
                // same object is logged once.
                string key = who + "|" + __exception.GetType().Name + "|" + __exception.Message;
                if (_logged.Count < MaxLogs && _logged.Add(key))
                    Debug.LogWarning("[Meldador] 작물/오브젝트 갱신 중 오류를 막았습니다(성장 루프 보호) — " + who + ": " + __exception);
            }
            catch { }
            // Returning null tells Harmony to swallow the exception.
            return null;
        }
    }

    // === 저항 미드 — ObjectDB.Awake 뒤 한 번 적용 ===
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class Patch_ObjectDB_Awake_Mead
    {
        static void Postfix() { ResistMead.ApplyAll(); }
    }

    // === 철거한 조각의 재료 자동 줍기 — 조각을 제거하면 떨어진 재료를 바로 인벤토리로 ===
    //  Piece.DropResources는 재료를 주변 월드에 떨어뜨리므로,
    //  제거 위치 근처에서 막 생긴 재료만 골라 줍습니다.
    internal static class RemovedLoot
    {
        /// <summary>
        /// A pickup zone: centre, expiry time, radius and an optional set of material prefab names.
        /// </summary>
        struct Spot { public Vector3 Pos; public float Until; public float Radius; public HashSet<string> Names; }
        static readonly List<Spot> _spots = new List<Spot>();
        static readonly System.Reflection.FieldInfo F_instances = AccessTools.Field(typeof(ItemDrop), "s_instances");
        static List<ItemDrop> _all;
        // 막 생긴 낙하물만 고르기 위한 경과 시간
        static readonly System.Func<ItemDrop, double> D_age = Fast.Method<System.Func<ItemDrop, double>>(AccessTools.Method(typeof(ItemDrop), "GetTimeSinceSpawned"));
        /// <summary>
        /// Next time an ownership request may be repeated for each drop; cleared when all zones
        /// expire.
        /// </summary>
        static readonly Dictionary<ItemDrop, float> _requested = new Dictionary<ItemDrop, float>();
        public static bool On => PlayerModule.BuildOn.Value && PlayerModule.RemoveToInventory.Value;

        // 제거 직전에 호출: 조각 주변을 잠시 줍기 구역으로 표시합니다.
        public static void Mark(Piece piece)
        {
            if (piece == null) return;
            // 주변 재료 발생은 조각의 현재 크기와 여유를 기준으로 한다.
            float radius = 2.5f;
            try
            {
                foreach (var col in piece.GetComponentsInChildren<Collider>())
                    if (col != null) radius = Mathf.Max(radius, col.bounds.extents.magnitude + 1.5f);
            }
            catch { }
            // 보관함이 붙은 조각은 내용물도 떨어지므로 재료 이름 목록으로 거르지 않는다.
            HashSet<string> names = null;
            // Names stays null, accepting any drop, for container pieces, pieces without
            // resources, or when no names were collected.
            if (piece.GetComponentInChildren<Container>() == null && piece.m_resources != null)
            {
                names = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (var r in piece.m_resources)
                    if (r != null && r.m_resItem != null) names.Add(Utils.GetPrefabName(r.m_resItem.gameObject));
                if (names.Count == 0) names = null;
            }
            _spots.Add(new Spot { Pos = piece.transform.position, Until = Time.time + 3.0f, Radius = Mathf.Min(radius, 14f), Names = names });
        }

        public static void Tick()
        {
            if (_spots.Count == 0) return;
            float now = Time.time;
            // Expired zones are removed back to front so RemoveAt does not skip entries.
            for (int i = _spots.Count - 1; i >= 0; i--)
                if (now > _spots[i].Until) _spots.RemoveAt(i);
            if (_spots.Count == 0) { _requested.Clear(); return; }
            var p = Player.m_localPlayer;
            // Without a player or an age delegate, all zones are dropped, so nothing is collected
            // later.
            if (p == null || p.IsDead() || D_age == null) { _spots.Clear(); return; }

            if (_all == null && F_instances != null)
                _all = F_instances.GetValue(null) as List<ItemDrop>;
            if (_all == null) return;
            // Walks the live list backwards with a bounds check, since Pickup can shrink it during
            // the loop.
            for (int k = _all.Count - 1; k >= 0; k--)
            {
                var d = k < _all.Count ? _all[k] : null;   // 가져가기 중 파괴·제거되면 제외
                if (d == null || d.m_itemData == null) continue;
                var pos = d.transform.position;
                bool near = false;
                for (int i = 0; i < _spots.Count; i++)
                    if ((pos - _spots[i].Pos).sqrMagnitude <= _spots[i].Radius * _spots[i].Radius) { near = true; break; }
                // The cheap distance test runs first; the age call and name lookup run only for
                // drops inside some zone.
                if (!near) continue;
                double age;
                // Drops whose age cannot be read are skipped; only drops under 3.5 seconds old are
                // taken.
                try { age = D_age(d); } catch { continue; }
                // 막 생긴 낙하물만
                if (age > 3.5) continue;
                // 조각의 재료 목록에 있는 것만 줍는다(근처의 다른 낙하물은 건드리지 않음).
                bool mine = false;
                string dropName = null;
                // A drop counts only if some zone covering it has no name filter or lists its
                // prefab name; the name is looked up at most once per drop.
                for (int i = 0; i < _spots.Count; i++)
                {
                    if ((pos - _spots[i].Pos).sqrMagnitude > _spots[i].Radius * _spots[i].Radius) continue;
                    if (_spots[i].Names != null)
                    {
                        if (dropName == null) dropName = Utils.GetPrefabName(d.gameObject);
                        if (!_spots[i].Names.Contains(dropName)) continue;
                    }
                    mine = true;
                    break;
                }
                if (!mine) continue;
                // 아직 주울 수 없으면 소유권만 요청하고 다음 틱에 다시 본다
                if (!d.CanPickup(false))
                {
                    // Ownership is requested at most every half second per drop.
                    if (!_requested.TryGetValue(d, out float next) || now >= next)
                    { _requested[d] = now + 0.5f; d.RequestOwn(); }
                    continue;
                }
                if (!p.GetInventory().CanAddItem(d.m_itemData, -1)) continue;   // 가득 참이면 월드에 그대로
                // Pickup errors are ignored so one drop cannot stop the scan.
                try { p.Pickup(d.gameObject, false, false); } catch { }
            }
        }
    }
}
