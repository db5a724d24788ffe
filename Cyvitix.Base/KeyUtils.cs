/*
 * Stateless predicates that sort a WPF Key value into named groups such as editing, movement,
 * media, letter or digit keys. Each one is a switch over a fixed list that returns true for the
 * listed keys and false for every other value. The methods do not call each other, so a caller
 * that needs several groups tests them one by one. IsNumber is the only one that also reads global
 * keyboard state, through Keyboard.Modifiers, so its answer for the top-row digits depends on
 * whether Shift is held at the moment of the call.
 */
using System.Windows.Input;

namespace Cyvitix.Base
{
    static public class KeyUtils
    {
        /// <summary>
        /// True for the keys that delete or insert whitespace rather than a printable character:
        /// Backspace, Delete, Tab, Space, Clear and Separator. Letters and digits are tested by
        /// IsAlpha and IsNumber instead.
        /// </summary>
        public static bool IsTextEditingKey(Key k)
        { switch (k)
            { case Key.Back: 
              case Key.Delete:
              case Key.Tab:
              case Key.Space:
              case Key.Clear:
              case Key.Separator:
                    return true;
              default:
                    return false;
            }
        }

        /// <summary>
        /// Prior and Next are the enum's names for Page Up and Page Down, so both paging keys count
        /// as movement along with the arrows, Home and End.
        /// </summary>
        public static bool IsMovementKey(Key k)
        {
            switch (k)
            {
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                case Key.Home:
                case Key.End:
                case Key.Prior:
                case Key.Next:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Return is the same enum value as Enter and Snapshot the same as Print Screen, so those
        /// keys match here under either name.
        /// </summary>
        public static bool IsActionKey(Key k)
        {
            switch (k)
            {
                case Key.Return:
                case Key.Escape:
                case Key.Insert:
                case Key.Cancel:
                case Key.Execute:
                case Key.Print:
                case Key.Snapshot:
                case Key.Help:
                case Key.Zoom:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pause and Play are listed alongside the dedicated media keys, so the ordinary Pause key
        /// on a standard keyboard also returns true.
        /// </summary>
        public static bool IsMediaKey(Key k)
        {
            switch (k)
            {
                case Key.MediaNextTrack:
                case Key.MediaPlayPause:
                case Key.MediaPreviousTrack:
                case Key.MediaStop:
                case Key.Pause:
                case Key.Play:
                case Key.SelectMedia:
                case Key.VolumeDown:
                case Key.VolumeMute:
                case Key.VolumeUp:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Covers the seven dedicated browser keys; any other key, including ordinary navigation
        /// keys, returns false.
        /// </summary>
        public static bool IsBrowserKey(Key k)
        {
            switch (k)
            {
                case Key.BrowserBack:
                case Key.BrowserFavorites:
                case Key.BrowserForward:
                case Key.BrowserHome:
                case Key.BrowserRefresh:
                case Key.BrowserSearch:
                case Key.BrowserStop:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Apps is the context-menu key. It is grouped here with the launch keys rather than with
        /// IsSystemKey.
        /// </summary>
        public static bool IsApplicationKey(Key k)
        {
            switch (k)
            {
                case Key.LaunchApplication1:
                case Key.LaunchApplication2:
                case Key.LaunchMail:
                case Key.Apps:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the four operator keys named Add, Subtract, Divide and Multiply match. The main-row
        /// minus and plus/equals keys are OemMinus and OemPlus, so for example Key.OemMinus returns
        /// false.
        /// </summary>
        public static bool IsMathKey(Key k)
        {
            switch (k)
            {
                case Key.Add:
                case Key.Subtract:
                case Key.Divide:
                case Key.Multiply:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Includes both left and right variants of Shift, Ctrl, Alt and Windows, plus the lock
        /// keys (Capital is Caps Lock), so a bare modifier press is classed here.
        /// </summary>
        public static bool IsSystemKey(Key k)
        {
            switch (k)
            {
                case Key.Sleep:
                case Key.System:
                case Key.Scroll:
                case Key.Select:
                case Key.NumLock:
                case Key.Capital:
                case Key.RWin:
                case Key.LWin:
                case Key.RightShift:
                case Key.LeftShift:
                case Key.RightCtrl:
                case Key.LeftCtrl:
                case Key.RightAlt:
                case Key.LeftAlt:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tests the physical letter key only. Shift and Caps Lock are not consulted, so Key.A
        /// returns true whether the character typed is "a" or "A".
        /// </summary>
        public static bool IsAlpha(Key k)
        {
            switch (k)
            {
                case Key.A:
                case Key.B:
                case Key.C:
                case Key.D:
                case Key.E:
                case Key.F:
                case Key.G:
                case Key.H:
                case Key.I:
                case Key.J:
                case Key.K:
                case Key.L:
                case Key.M:
                case Key.N:
                case Key.O:
                case Key.P:
                case Key.Q:
                case Key.R:
                case Key.S:
                case Key.T:
                case Key.U:
                case Key.V:
                case Key.W:
                case Key.X:
                case Key.Y:
                case Key.Z:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Number-pad digits are accepted in every case, but top-row digits only when Shift is not
        /// held. For example D2 with Shift down returns false, while NumPad2 with Shift down
        /// returns true.
        /// </summary>
        public static bool IsNumber(Key k)
        {
            // Keyboard.Modifiers is read at call time, so the result for D0 to D9 reflects the
            // modifier state when this runs, not just the value of k.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                switch (k)
                {
                    case Key.D0:
                    case Key.D1:
                    case Key.D2:
                    case Key.D3:
                    case Key.D4:
                    case Key.D5:
                    case Key.D6:
                    case Key.D7:
                    case Key.D8:
                    case Key.D9:
                        return true;
                    default:
                        break;
                }
            }
            // Reached when Shift is held or k is not a top-row digit; the number-pad keys are
            // checked without regard to modifiers.
            switch (k)
            {
                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                    return true;
                default:
                    break;
            }
            return false;
        }

    };
}
