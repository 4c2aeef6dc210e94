using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraRen.ViewModels
{
    public class Utilities
    {
        /// <summary>
        /// Turns a "+"-separated shortcut name into a label. Each part is trimmed, so "Ctrl + Shift
        /// + A" and "Ctrl+Shift+A" give the same result: "⌃⇧A" on macOS and "Ctrl + Shift + A"
        /// elsewhere.
        /// </summary>
        public static string FormatDisplayFriendlyHotkey(string hotkey)
        {
            // Null, empty or whitespace-only input gives an empty string, not a label.
            if (string.IsNullOrWhiteSpace(hotkey))
            {
                return string.Empty;
            }

            string[] parts = hotkey.Split('+');
            List<string> friendlyParts = new List<string>();
            // Read once, this flag picks both the glyph for each part and the separator used to
            // join them.
            bool isMac = OperatingSystem.IsMacOS();

            foreach (string part in parts)
            {
                string trimmedPart = part.Trim();
                string friendlyPart;

                switch (trimmedPart)
                {
                    // --- Modifiers ---
                    case "Ctrl": friendlyPart = isMac ? "⌃" : "Ctrl"; break;
                    case "Alt": friendlyPart = isMac ? "⌥" : "Alt"; break;
                    case "Shift": friendlyPart = isMac ? "⇧" : "Shift"; break;
                    // macOS: ⌘ feels instantly recognizable to Mac users
                    // Windows: use literal text so people don't confuse it with the Apps key
                    case "Super":
                    case "Meta":
                    case "Cmd":
                    case "Command": friendlyPart = isMac ? "⌘" : "Win"; break;

                    // --- Common Special Keys ---
                    case "Enter":
                    case "Return": friendlyPart = isMac ? "↩" : "Enter"; break;
                    // Space uses the same glyph on every platform.
                    case "Space": friendlyPart = "␣"; break;
                    case "Backspace":
                    case "Back": friendlyPart = isMac ? "⌫" : "Backspace"; break;
                    case "Delete": friendlyPart = isMac ? "⌦" : "Del"; break;
                    case "Escape":
                    case "Esc": friendlyPart = isMac ? "⎋" : "Esc"; break;
                    case "Tab": friendlyPart = isMac ? "⇥" : "Tab"; break;
                    case "CapsLock":
                    case "Capital": friendlyPart = isMac ? "⇪" : "CapsLock"; break;
                    case "PageUp": friendlyPart = isMac ? "⇞" : "PgUp"; break;
                    case "PageDown": friendlyPart = isMac ? "⇟" : "PgDn"; break;
                    // macOS: ↘/↖ (Fn+Right/Left is "End"/"Home")
                    case "End": friendlyPart = isMac ? "↘" : "End"; break;
                    case "Home": friendlyPart = isMac ? "↖" : "Home"; break;
                    case "Insert": friendlyPart = "Ins"; break;

                    // Case labels in C# match regardless of their order, so the arrow cases after
                    // default are still reached.
                    default:
                        // Handle specific single-character or localized names
                        if (trimmedPart.StartsWith("D") && trimmedPart.Length == 2 && char.IsDigit(trimmedPart[1]))
                        {
                            // Converts "D1" to "1", "D2" to "2", etc. (Avalonia vs standard string names)
                            friendlyPart = trimmedPart[1].ToString();
                        }
                        else if (trimmedPart.StartsWith("NumPad"))
                        {
                            // "NumPad5" becomes "Num 5". Replace changes every occurrence, not
                            // only the prefix.
                            friendlyPart = trimmedPart.Replace("NumPad", "Num ");
                        }
                        else if (trimmedPart.StartsWith("F") && trimmedPart.Length <= 3) // F1-F24
                        {
                            // Check if it is a valid F-key (F1, F2, ... F24)
                            string numberPart = trimmedPart.Substring(1, trimmedPart.Length - 1);
                            // The part is kept unchanged whether or not the rest parses as a
                            // number.
                            if (int.TryParse(numberPart, out _))
                            {
                                friendlyPart = trimmedPart; // Keep "F1", "F12", etc. as is
                            }
                            else
                            {
                                friendlyPart = trimmedPart;
                            }
                        }
                        else
                        {
                            // General fallback for standard keys (A-Z, punctuation)
                            friendlyPart = trimmedPart;
                        }
                        break;

                    // Handle Arrows specifically for better aesthetics
                    case "Up": friendlyPart = "↑"; break;
                    case "Down": friendlyPart = "↓"; break;
                    case "Left": friendlyPart = "←"; break;
                    case "Right": friendlyPart = "→"; break;
                }

                // Each input part adds exactly one output part. Unrecognised names pass through
                // verbatim.
                friendlyParts.Add(friendlyPart);
            }

            // On macOS, modifier glyphs join cleanly with no separator (e.g. ⌃⌥A).
            // Windows keeps the explicit "+" separator.
            return isMac
                ? string.Join("", friendlyParts)
                : string.Join(" + ", friendlyParts);
        }
    }
}
