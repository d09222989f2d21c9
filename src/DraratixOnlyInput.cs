/*
 * Takes over Rewired button queries for local players whose body carries a DraratixPilot and
 * answers them from the Unity keyboard: the "info" action reads the backquote key, and the action
 * with id EquipmentAction reads either Control key. Install puts detours on the string and int
 * overloads of GetButton, GetButtonDown and GetButtonUp. Each detour checks ownership first and
 * otherwise calls the original method it received. Dispose removes all six detours and resets the
 * test overrides. Ctrl gates the Control keys on the body's state and can be driven by a bitmask
 * in automated tests.
 */
using RoR2;
using Rewired;
using Rewired.Data;
using Rewired.InputManagement;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using RoR2.CharacterAI;


namespace EvsaVel.Stage3Preview
{
    public static class DraratixOnlyInput
    {
        /// <summary>
        /// A value of -1 turns each override off. In TestEquipmentMask, bit 0 answers held, bit 1
        /// down and bit 2 up, and it is only read when DraratixContent.AutoTest is set and the
        /// pilot reports QAControlling. TestBackquote is only read by Held: 1 means pressed and any
        /// other non-negative value means released.
        /// </summary>
        public static int TestBackquote = -1, TestEquipmentMask = -1;
        /// <summary>
        /// Compared with the Rewired action id, both after a name lookup in Applies and directly in
        /// the int overloads.
        /// </summary>
        public const int EquipmentAction = 6;
        delegate bool ButtonHook(OriginalButton original, Player p, string action); delegate bool IntHook(OriginalInt original, Player p, int action);
        delegate bool OriginalButton(Player p, string action); delegate bool OriginalInt(Player p, int action);
        static MonoMod.RuntimeDetour.Hook held, down, up, intHeld, intDown, intUp;
        /// <summary>
        /// Only local players whose body has DraratixPilot are rerouted. All other players fall
        /// through to the original Rewired calls.
        /// </summary>
        public static bool OwnPlayer(Player p) { if (p == null) return false; foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList) if (u.inputPlayer == p && u.cachedBody != null && u.cachedBody.GetComponent<DraratixPilot>() != null) return true; return false; }
        /// <summary>
        /// "info" is accepted by its name alone, without a mapping lookup. Any other name is
        /// resolved through ReInput.mapping and matched on its id, so an unknown name yields null
        /// and the call goes to the original method.
        /// </summary>
        public static bool Applies(Player p, string action) { if (!OwnPlayer(p)) return false; if (action == "info") return true; Rewired.InputAction a = ReInput.mapping.GetAction(action); return a != null && a.id == EquipmentAction; }
        public static bool EquipmentApplies(Player p, int action) { return action == EquipmentAction && OwnPlayer(p); }
        /// <summary>
        /// Each Hook wraps one Player overload and passes the hooked method to the handler as its
        /// first argument, so handlers can fall through. Calling this again without Dispose first
        /// overwrites the stored references.
        /// </summary>
        public static void Install() {
            held = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButton", new Type[] { typeof(string) }), new ButtonHook(Held));
            down = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButtonDown", new Type[] { typeof(string) }), new ButtonHook(Down));
            up = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButtonUp", new Type[] { typeof(string) }), new ButtonHook(Up));
            intHeld = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButton", new Type[] { typeof(int) }), new IntHook(HeldInt));
            intDown = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButtonDown", new Type[] { typeof(int) }), new IntHook(DownInt));
            intUp = new MonoMod.RuntimeDetour.Hook(typeof(Player).GetMethod("GetButtonUp", new Type[] { typeof(int) }), new IntHook(UpInt));
        }
        /// <summary>
        /// The phase is 0 for held, 1 for down and any other value for up. Nothing counts as
        /// pressed when the first matching local user has no body or a dead body, lacks authority,
        /// is not player controlled, has UI focus, or the game is paused. With test mask 0b011,
        /// held and down report true and up reports false.
        /// </summary>
        static bool Ctrl(Player p, int phase) {
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList) if (u.inputPlayer == p) { CharacterBody b = u.cachedBody; if (b == null || !b.hasEffectiveAuthority || !b.isPlayerControlled || b.healthComponent == null || !b.healthComponent.alive || u.isUIFocused || Time.timeScale <= 0f) return false; DraratixPilot pilot = b.GetComponent<DraratixPilot>(); if (DraratixContent.AutoTest && pilot != null && pilot.QAControlling && TestEquipmentMask >= 0) return (TestEquipmentMask & (1 << phase)) != 0; break; }
            bool l = Input.GetKey(KeyCode.LeftControl), r = Input.GetKey(KeyCode.RightControl);
            if (phase == 0) return l || r;
            // A press counts as "down" only when that key went down this frame and the other key
            // is not already held. If both go down in the same frame it still fires, but a second
            // key added while the first is held does not.
            if (phase == 1) return (Input.GetKeyDown(KeyCode.LeftControl) && (!r || Input.GetKeyDown(KeyCode.RightControl)))
                    || (Input.GetKeyDown(KeyCode.RightControl) && (!l || Input.GetKeyDown(KeyCode.LeftControl)));
            // "Up" fires only when the last of the two keys is released, so letting go of one
            // while the other is still held is not a release.
            if (!l && !r) return Input.GetKeyUp(KeyCode.LeftControl) || Input.GetKeyUp(KeyCode.RightControl);
            return false;
        }
        /// <summary>
        /// Only the held query honours TestBackquote; the down and up queries for "info" always
        /// read the real key.
        /// </summary>
        static bool Held(OriginalButton original, Player p, string a) { if (Applies(p, a)) return a == "info" ? (DraratixContent.AutoTest && TestBackquote >= 0 ? TestBackquote == 1 : Input.GetKey(KeyCode.BackQuote)) : Ctrl(p, 0); return original(p, a); }
        static bool Down(OriginalButton original, Player p, string a) { if (Applies(p, a)) return a == "info" ? Input.GetKeyDown(KeyCode.BackQuote) : Ctrl(p, 1); return original(p, a); }
        static bool Up(OriginalButton original, Player p, string a) { if (Applies(p, a)) return a == "info" ? Input.GetKeyUp(KeyCode.BackQuote) : Ctrl(p, 2); return original(p, a); }
        static bool HeldInt(OriginalInt original, Player p, int a) { return EquipmentApplies(p, a) ? Ctrl(p, 0) : original(p, a); }
        static bool DownInt(OriginalInt original, Player p, int a) { return EquipmentApplies(p, a) ? Ctrl(p, 1) : original(p, a); }
        static bool UpInt(OriginalInt original, Player p, int a) { return EquipmentApplies(p, a) ? Ctrl(p, 2) : original(p, a); }
        /// <summary>
        /// Nulls every field after disposing it, so calling this twice, or before Install, skips
        /// the missing hooks.
        /// </summary>
        public static void Dispose() {
            foreach (MonoMod.RuntimeDetour.Hook h in new MonoMod.RuntimeDetour.Hook[] { held, down, up, intHeld, intDown, intUp }) if (h != null) h.Dispose();
            intUp = null; intDown = null; intHeld = null; up = null; down = null; held = null; TestBackquote = TestEquipmentMask = -1;
        }
    }
}
