// Stand-in for the host's input library (Rewired): players answer from a button state the host sets each frame.
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace Rewired
{
    public class InputAction
    {
        public InputAction(int id, string name) { this.id = id; this.name = name; }
        public int id { get; }
        public string name { get; }
    }

    public class Player
    {
        sealed class Button
        {
            public bool held, previous;
            public int frame = -1;
        }

        readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();

        public Player(int id, string name) { this.id = id; this.name = name; }
        public int id { get; }
        public string name { get; }

        static string Key(int actionId)
        {
            InputAction a = ReInput.mapping.GetAction(actionId);
            return a != null ? a.name : "#" + actionId;
        }

        static string Key(string actionName)
        {
            InputAction a = ReInput.mapping.GetAction(actionName);
            return a != null ? a.name : actionName ?? "";
        }

        // Carries the held state of earlier frames over as "previous" once per frame.
        Button State(string key)
        {
            if (!buttons.TryGetValue(key, out Button b)) buttons[key] = b = new Button();
            int frame = UnityEngine.Time.frameCount;
            if (b.frame != frame) { b.previous = b.held; b.frame = frame; }
            return b;
        }

        // Host part: sets a stock action's held state; GetButtonDown/GetButtonUp report the change during the next frame.
        public void SetButton(string actionName, bool held)
        {
            Button b = State(Key(actionName));
            b.previous = b.held;
            b.held = held;
            b.frame = UnityEngine.Time.frameCount + 1;
        }

        /// <summary>
        /// These getters answer from the state set through SetButton, not from controller input and
        /// action maps as Rewired does.
        /// </summary>
        public bool GetButton(string actionName)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionName }, out object r)) return (bool)r;
            return State(Key(actionName)).held;
        }

        public bool GetButtonDown(string actionName)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionName }, out object r)) return (bool)r;
            Button b = State(Key(actionName));
            return b.held && !b.previous;
        }

        public bool GetButtonUp(string actionName)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionName }, out object r)) return (bool)r;
            Button b = State(Key(actionName));
            return !b.held && b.previous;
        }

        public bool GetButton(int actionId)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionId }, out object r)) return (bool)r;
            return State(Key(actionId)).held;
        }

        public bool GetButtonDown(int actionId)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionId }, out object r)) return (bool)r;
            Button b = State(Key(actionId));
            return b.held && !b.previous;
        }

        public bool GetButtonUp(int actionId)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { actionId }, out object r)) return (bool)r;
            Button b = State(Key(actionId));
            return !b.held && b.previous;
        }
    }

    public static class ReInput
    {
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static MappingHelper mapping { get; } = new MappingHelper();

        public sealed class PlayerHelper
        {
            readonly List<Player> list = new List<Player>();

            // Players are made on first request.
            public Player GetPlayer(int playerId)
            {
                if (playerId < 0) return null;
                foreach (Player p in list) if (p.id == playerId) return p;
                var made = new Player(playerId, "Player" + playerId);
                list.Add(made);
                return made;
            }
        }

        public sealed class MappingHelper
        {
            // The actions the plug-in asks for, by the names it spells; the host may add more.
            readonly List<InputAction> actions = new List<InputAction>
            {
                new InputAction(4, "jump"), new InputAction(6, "equipment"), new InputAction(11, "info")
            };

            /// <summary>
            /// Only the actions listed above exist here, whereas Rewired takes its actions from the
            /// input data configured for it.
            /// </summary>
            public InputAction GetAction(int actionId)
            {
                foreach (InputAction a in actions) if (a.id == actionId) return a;
                return null;
            }

            public InputAction GetAction(string actionName)
            {
                foreach (InputAction a in actions) if (a.name == actionName) return a;
                return null;
            }
        }
    }
}

namespace Rewired.Data
{
    internal static class NamespaceMarker { }
}

namespace Rewired.InputManagement
{
    internal static class NamespaceMarker { }
}
