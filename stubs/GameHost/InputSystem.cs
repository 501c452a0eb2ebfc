// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard whose keys GameHost presses for one frame.
// Written for this project from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None, UpArrow, DownArrow, F9 }

    public class KeyControl
    {
        internal KeyControl(bool pressed) { wasPressedThisFrame = pressed; }
        public bool wasPressedThisFrame { get; private set; }
    }

    public class Keyboard
    {
        readonly HashSet<Key> _pressed = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) throw new ArgumentOutOfRangeException("key");
                return new KeyControl(_pressed.Contains(key));
            }
        }

        internal void Press(Key key) { _pressed.Add(key); }
        internal void EndFrame() { _pressed.Clear(); }
    }
}
