using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador
{
    /// <summary>
    /// Keeps the click that picks from or closes the build menu from also
    /// placing a piece: input is held back while the menu is open and until
    /// the button is released.
    /// </summary>
    internal static class PieceClickGuard
    {
        private static bool _armed;
        private static int _armedFrame = -1;
        private static readonly FieldInfo F_pressed = AccessTools.Field(typeof(Player), "m_placePressedTime");

        private static bool Held() => ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace");

        public static void Arm()
        {
            _armed = true;
            // Storing the frame blocks input on the arming frame even if the button already reads
            // as released.
            _armedFrame = Time.frameCount;
        }

        public static void OnMenuClosed()
        {
            if (Held() || ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) Arm();
        }

        public static void Filter(Player p, ref bool takeInput)
        {
            if (p == null || p != Player.m_localPlayer) return;

            bool menuOpen = false;
            // If the check throws, menuOpen stays false and the menu is treated as closed.
            try { menuOpen = Hud.IsPieceSelectionVisible(); }
            catch { }

            if (menuOpen)
            {
                if (Held() || ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) Arm();
                // Input is always withheld while the menu is open, pressed or not.
                takeInput = false;
                return;
            }

            if (!_armed) return;

            if (Time.frameCount == _armedFrame || Held())
            {
                takeInput = false;
                try
                {
                    // The place-press time is pushed far back while blocked, so the click carried
                    // over from the menu does not count as a fresh press.
                    if (F_pressed != null) F_pressed.SetValue(p, -9999f);
                }
                catch { }
            }
            else
            {
                // The first frame after arming with no button held ends the guard.
                _armed = false;
            }
        }
    }
}
