/*
 * Checks the custom WinForms controls on Mono under X: the combo box's drop-down list and face
 * button, and the image check boxes and the convert button. Controls are placed on a 400x300 form
 * and made to react through reflection calls to their protected handlers. Key messages are sent
 * through PreProcessMessage and WndProc, and real X events go through Xlib's XSendEvent. Pump runs
 * the message loop until a condition holds or 3 seconds pass. It returns either way, so the assert
 * after it reports a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;
using Zenvitor.VideoConverter.Controls.WControl;

namespace Tests
{
    public class ControlsTests
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        private static void Pump(Func<bool> until)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < 3000)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private static void Call(Control control, string method, object args)
        {
            // Finds the method by its exact parameter type, which is the argument's runtime type,
            // so a MouseEventArgs or EventArgs must be passed as that same type.
            control.GetType().GetMethod(method, Hidden, null, new[] { args.GetType() }, null).Invoke(control, new[] { args });
        }

        /// <summary>Sends a key down (through the pre-processing a message loop does) and up.</summary>
        private static void Key(Control control, Keys key)
        {
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", Hidden);
            // 0x100 and 0x101 are the Win32 key-down and key-up messages. PreProcessMessage
            // applies the dialog-key handling a message loop would, such as Return clicking the
            // AcceptButton. WndProc gets the key down only when that handling did not take it.
            object[] down = { Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero) };
            Message message = (Message)down[0];
            if (!control.PreProcessMessage(ref message))
                wndProc.Invoke(control, down);
            wndProc.Invoke(control, new object[] { Message.Create(control.Handle, 0x101, (IntPtr)key, IntPtr.Zero) });
        }

        private static Form Show(params Control[] controls)
        {
            Form form = new Form { ClientSize = new Size(400, 300) };
            form.Controls.AddRange(controls);
            form.Show();
            // Waits until every control has a handle, since Handle, PreProcessMessage and X events
            // need one.
            Pump(() => controls.All(c => c.IsHandleCreated));
            return form;
        }

        [DllImport("libX11.so.6")]
        private static extern int XKeysymToKeycode(IntPtr display, IntPtr keysym);

        /// <summary>Sends an X key (2, with a keysym) or button (4 press, 5 release) event to a window at its point 5,5.</summary>
        private static void SendX(IntPtr window, int type, long detail)
        {
            IntPtr display = RecordTests.XOpenDisplay(null);
            // The 24 longs match the size of Xlib's XEvent on a 64-bit little-endian system, laid
            // out as a key or button event. ev[2] is send_event and ev[3] the display. ev[4] is
            // the window, and ev[8] packs x = 5 and y = 5. The high half of ev[10] holds the
            // keycode or button. ev[11] is same_screen.
            long[] ev = new long[24];
            ev[0] = type;
            ev[2] = 1;
            ev[3] = (long)display;
            ev[4] = (long)window;
            ev[8] = 5 | 5L << 32;
            ev[10] = (type == 2 ? XKeysymToKeycode(display, (IntPtr)detail) : detail) << 32;
            ev[11] = 1;
            RecordTests.XSendEvent(display, window, true, IntPtr.Zero, ev);
            RecordTests.XCloseDisplay(display);
        }

        [Fact]
        public void ComboDropDownListsTheItemsAndAClickSelectsOne()
        {
            WUCComboBox<string> combo = new WUCComboBox<string> { Bounds = new Rectangle(10, 10, 120, 26) };
            combo.Items.Add("mp4");
            combo.Items.Add("avi");
            combo.Items.Add("mkv");
            using (Form form = Show(combo))
            {
                List<string> events = new List<string>();
                combo.SelectedItemChanged += (s, e) => events.Add(e.OldValue + ">" + e.NewValue);
                combo.SelectedIndexChanged += (s, e) => events.Add(e.OldValue + ">" + e.NewValue);
                // The private face button shows the selected item's text, and its Tag holds the
                // drop-down popup once it has opened.
                Button face = (Button)combo.GetType().GetField("btBackground", Hidden).GetValue(combo);
                Assert.Equal("mp4", face.Text);

                Call(face, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Pump(() => combo.DroppedDown);
                Assert.True(combo.DroppedDown);
                WImageListBox list = (WImageListBox)((WPopup)face.Tag).Host.Control;
                Assert.Equal(new object[] { "mp4", "avi", "mkv" }, list.Items.Cast<object>());
                // The list opens with the combo's current selection, index 0.
                Assert.Equal(0, list.SelectedIndex);

                list.SelectedIndex = 2;
                Call(list, "OnClick", EventArgs.Empty);
                Pump(() => !combo.DroppedDown);
                Assert.False(combo.DroppedDown);
                Assert.Equal("mkv", combo.SelectedItem);
                Assert.Equal(2, combo.SelectedIndex);
                // The item change is raised before the index change, each with old and new values.
                Assert.Equal(new[] { "mp4>mkv", "0>2" }, events);
                // The face text follows the selection only after messages are pumped.
                Pump(() => face.Text == "mkv");
                Assert.Equal("mkv", face.Text);

                // Mono's message loop shows each real click and key to the popup that took the keyboard
                // last: a second opening by click, then Home and a click, picks again.
                WImageListBox second = null;
                Timer timer = new Timer { Interval = 100 };
                // Each 100 ms tick takes one step inside Application.Run. While no list has been
                // taken and the combo is closed, it sends a real button press and release to the
                // face, repeating until the popup opens. Once the popup is open, it takes the new
                // list and sends it Home. A later tick clicks that list if still open, and the
                // final tick closes the form, ending Application.Run.
                timer.Tick += (s, e) =>
                {
                    if (second == null && !combo.DroppedDown)
                    {
                        SendX(face.Handle, 4, 1);
                        SendX(face.Handle, 5, 1);
                    }
                    else if (second == null)
                    {
                        second = (WImageListBox)((WPopup)face.Tag).Host.Control;
                        SendX(second.Handle, 2, 0xff50);
                    }
                    else if (combo.DroppedDown)
                        Call(second, "OnClick", EventArgs.Empty);
                    else
                        form.Close();
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                // Reopening builds a new list, and Home followed by the click selects the first
                // item again.
                Assert.NotSame(list, second);
                Assert.Equal("mp4", combo.SelectedItem);
            }
        }

        [Fact]
        public void ComboFaceAndEditorFollowChangesMadeAfterCreation()
        {
            const string name = "Matroska video container format";
            WUCComboBox<string> combo = new WUCComboBox<string> { Bounds = new Rectangle(10, 10, 380, 26) };
            combo.Items.Add(name);
            using (Show(combo))
            {
                Button face = (Button)combo.GetType().GetField("btBackground", Hidden).GetValue(combo);
                TextBox editor = face.Controls.OfType<WImageTextBox>().Single();
                Pump(() => face.Text == name);
                Assert.Equal(name, face.Text);

                combo.Width = 90;
                // At 90 pixels the face cannot show the whole name and shortens it with a trailing
                // "...". Widening back restores the full text.
                Pump(() => face.Text != name);
                Assert.EndsWith("...", face.Text);
                combo.Width = 380;
                Pump(() => face.Text == name);
                Assert.Equal(name, face.Text);

                combo.NormalBackColor = Color.Red;
                // The combo passes its back color on to its face button.
                Assert.Equal(Color.Red, ((WImageButtonRoundCorner)face).NormalBackColor);
                // The editor inside the face stays hidden in the default style and appears with
                // the selected text for DropDown.
                Assert.False(editor.Visible);
                combo.DropDownStyle = ComboBoxStyle.DropDown;
                Assert.True(editor.Visible);
                Assert.Equal(name, editor.Text);
            }
        }

        [Fact]
        public void ConvertButtonDrawsItsFaceAndIgnoresClicksWhileDisabled()
        {
            WImageCheckBoxMainConvert button = new WImageCheckBoxMainConvert { Text = "Convert", Bounds = new Rectangle(10, 10, 180, 56) };
            using (Show(button))
            {
                // The face image is built at the button's client size. The center pixel (90, 28)
                // of the 180x56 button has the fill color, and the corner pixel is fully
                // transparent.
                Bitmap face = (Bitmap)button.BackgroundNormalImage;
                Assert.Equal(button.ClientSize, face.Size);
                Assert.Equal(Color.FromArgb(28, 163, 233).ToArgb(), face.GetPixel(90, 28).ToArgb());
                Assert.Equal(0, face.GetPixel(0, 0).A);

                int clicks = 0, changes = 0;
                button.Click += (s, e) => clicks++;
                button.DisabledChanged += (s, e) => changes++;
                // Disabled raises DisabledChanged once and swaps in the disabled background. While
                // disabled, PerformClick neither raises Click nor checks the button.
                button.Disabled = true;
                Assert.Equal(1, changes);
                Assert.Same(button.BackgroundDisableImage, button.BackgroundImage);
                button.PerformClick();
                Assert.Equal(0, clicks);
                Assert.False(button.Checked);

                button.Disabled = false;
                Assert.Equal(2, changes);
                button.PerformClick();
                Assert.Equal(1, clicks);
            }
        }

        [Fact]
        public void ButtonCheckBoxShowsACheckedChangeMadeWhileDisabled()
        {
            Bitmap disabled = new Bitmap(8, 8), disabledChecked = new Bitmap(8, 8);
            WImageCheckBox box = new WImageCheckBox
            {
                Appearance = Appearance.Button, Bounds = new Rectangle(10, 10, 120, 24), NormalImage = new Bitmap(8, 8),
                DisableImage = disabled, DisableImageChecked = disabledChecked,
                NormalForeColor = Color.Black, DisableForeColor = Color.Gray, DisableCheckedForeColor = Color.Red
            };
            using (Show(box))
            {
                box.Disabled = true;
                Assert.Same(disabled, box.Image);
                // Checking while disabled switches to the disabled-checked image and fore color,
                // not the plain disabled ones.
                box.Checked = true;
                Assert.Same(disabledChecked, box.Image);
                Assert.Equal(Color.Red, box.ForeColor);
            }
        }

        [Fact]
        public void CheckBoxTogglesOnClickAndOnTheKeysItAccepts()
        {
            WImageCheckBox box = new WImageCheckBox { Text = "Check", Bounds = new Rectangle(10, 10, 120, 24) };
            Button accept = new Button { Bounds = new Rectangle(10, 50, 80, 24) };
            using (Form form = Show(box, accept))
            {
                int accepted = 0;
                accept.Click += (s, e) => accepted++;
                form.AcceptButton = accept;
                box.PerformClick();
                Assert.True(box.Checked);
                // Space toggles the box while AcceptSpace is true; after it is set false, Space
                // leaves Checked as it was.
                Key(box, Keys.Space);
                Assert.False(box.Checked);
                box.AcceptSpace = false;
                Key(box, Keys.Space);
                Assert.False(box.Checked);

                // Return reaches the form's AcceptButton once. With AcceptReturn false, a second
                // Return leaves the accept count at one.
                Key(box, Keys.Return);
                Assert.Equal(1, accepted);
                box.AcceptReturn = false;
                Key(box, Keys.Return);
                Assert.Equal(1, accepted);
            }
        }
    }
}
