/*
 * Groups one production station's config entries. Missing entries count as off, and auto-deposit
 * and auto-fuel also require the station to be enabled.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Convenience
{
    internal sealed class ProdStation
    {
        public ConfigEntry<bool> Enabled, AutoDeposit, AutoFuel, IgnoreWard;
        public ProdSpeed Speed;

        public bool On { get { return Enabled != null && Enabled.Value; } }
        public bool Dep { get { return On && AutoDeposit != null && AutoDeposit.Value; } }
        public bool Fuel { get { return On && AutoFuel != null && AutoFuel.Value; } }
        /// <summary>
        /// True when IgnoreWard is absent or false, so ward checks apply by default.
        /// </summary>
        public bool CheckWard { get { return IgnoreWard == null || !IgnoreWard.Value; } }
        /// <summary>
        /// All stations share the single range from PlayerModule.
        /// </summary>
        public float R { get { return PlayerModule.StationRange; } }
    }
}
