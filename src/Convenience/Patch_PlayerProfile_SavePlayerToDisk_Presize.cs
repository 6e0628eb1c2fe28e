/*
 * Presizes the ZPackage that PlayerProfile.SavePlayerToDisk builds, so its MemoryStream does not
 * have to grow again and again while the profile is written. The transpiler swaps the first
 * parameterless ZPackage construction for Make. Make sets the stream capacity from the previous
 * save's size and remembers the package. The postfix then reads that stream's length into _last
 * for the next save and clears the reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Meldador.Convenience;

[HarmonyPatch(typeof(PlayerProfile), "SavePlayerToDisk")]
static class Patch_PlayerProfile_SavePlayerToDisk_Presize
{
    static readonly FieldInfo F_stream = AccessTools.Field(typeof(ZPackage), "m_stream");
    static ZPackage _pkg;
    /// <summary>
    /// Starting estimate of 1 MiB, used until a save has been measured.
    /// </summary>
    static int _last = 1048576;

    static ZPackage Make()
    {
        var pkg = new ZPackage();

        try
        {
            var ms = F_stream != null ? F_stream.GetValue(pkg) as MemoryStream : null;
            // The capacity adds one eighth plus 4096 bytes of headroom. The default 1048576 gives
            // 1048576 + 131072 + 4096 = 1183744.
            if (ms != null) ms.Capacity = _last + _last / 8 + 4096;
            _pkg = pkg;
        }
        catch
        {
        }

        return pkg;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var ctor = AccessTools.Constructor(typeof(ZPackage), Type.EmptyTypes);
        var make = AccessTools.Method(typeof(Patch_PlayerProfile_SavePlayerToDisk_Presize), "Make");

        bool done = false;

        foreach (var ci in code)
        {
            // Only the first match is replaced; any later ZPackage in the method keeps the normal
            // constructor.
            if (!done && ci.opcode == OpCodes.Newobj && ci.operand as ConstructorInfo == ctor)
            {
                done = true;
                var repl = new CodeInstruction(OpCodes.Call, make);
                repl.labels.AddRange(ci.labels);
                repl.blocks.AddRange(ci.blocks);
                yield return repl;
            }
            else
            {
                yield return ci;
            }
        }
    }

    static void Postfix()
    {
        try
        {
            var ms = _pkg != null && F_stream != null ? F_stream.GetValue(_pkg) as MemoryStream : null;
            if (ms != null && ms.Length > 0)
                _last = (int)Math.Min(1073741823L, ms.Length);
        }
        catch
        {
        }

        _pkg = null;
    }
}
