// Stand-in for Unity's Input and IMGUI (the engine the game runs on). The example sets the mouse
// and presses its button or a window's button; GUI prints what a window shows when it first shows
// or changes (title, text, numbered buttons), not every frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static bool _mouseDown;

        public static Vector3 mousePosition { get; set; }

        /// <summary>True in the frame in which the example pressed the button.</summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && _mouseDown; }

        /// <summary>Presses the left button for the next frame.</summary>
        public static void PressMouseButton() { _mouseDown = true; }

        internal static void EndFrame() { _mouseDown = false; }
    }

    public static class GUI
    {
        private static readonly List<string> Lines = new List<string>();
        private static int _buttons;
        private static int _pressed;

        /// <summary>What the windows showed in the last frame, as printed.</summary>
        public static string Shown { get; private set; } = string.Empty;

        /// <summary>Presses button K (from 1) of what shows, in the next frame.</summary>
        public static void PressButton(int number) { _pressed = number; }

        public static void Box(Rect position, string text) { Lines.Add("== " + text + " =="); }
        public static void Label(Rect position, string text) { Lines.Add(text); }

        public static string TextArea(Rect position, string text)
        {
            Lines.Add(text);
            return text;
        }

        public static bool Button(Rect position, string text)
        {
            _buttons++;
            Lines.Add("[" + _buttons + "] " + text);
            return _buttons == _pressed;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }

        internal static void BeginFrame()
        {
            Lines.Clear();
            _buttons = 0;
        }

        internal static void EndFrame()
        {
            _pressed = 0;
            string shown = string.Join("\n", Lines.ToArray());
            if (shown == Shown) return;
            Shown = shown;
            Console.WriteLine(shown.Length == 0 ? "(window closed)" : shown);
        }
    }
}
