/*
 * Tests for screen regions: easing animation between rectangles, normalising drag rectangles and
 * region strings, the region settings panel, and interactive region selection. The selection test
 * runs CaptureRegionProcessor.SelectScreenRegion while a WinForms timer finds the open
 * CaptureFormSelRegion on each tick and plays one scripted step on it. Each mouse step moves the
 * real cursor and then invokes Control's protected mouse handler on the form through reflection.
 * Once the steps run out, Drive closes the form after 40 more ticks, so a selection that never
 * completes ends instead of hanging the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zenvitor.ScreenCaptureImage;
using Zenvitor.ScreenRecorder;

namespace Tests
{
    public class RegionTests
    {
        [Fact]
        public void RectangleAnimatorEasesOutToTheDestinationAndRestartsFromCurrent()
        {
            // Four steps from X=0 to X=100 with cubic ease-out; a linear first step would reach
            // exactly X=25, so anything between 25 and 100 shows the early speed of ease-out.
            RectangleAnimator a = new RectangleAnimator(new Rectangle(0, 0, 10, 10), new Rectangle(100, 0, 30, 10), 4,
                EasingType.Cubic, EasingMode.EaseOut);
            Rectangle first = a.Next();
            Assert.True(first.X > 25 && first.X < 100, "ease-out moves more than linearly at first: " + first);
            while (a.HasNext)
            {
                a.Next();
            }
            Assert.Equal(new Rectangle(100, 0, 30, 10), a.Current);
            // Once the animation is finished, Next keeps returning Current instead of moving
            // further.
            Assert.Equal(a.Current, a.Next());

            // Changing the destination makes HasNext true again but leaves Current in place, so
            // the new run starts from (100,0,30,10) rather than from the old start.
            a.ChangeDestination(new Rectangle(0, 0, 10, 10));
            Assert.True(a.HasNext);
            Assert.Equal(new Rectangle(100, 0, 30, 10), a.Current);
            Rectangle back = a.Next();
            Assert.True(back.X < 100 && back.X > 0, "restarts from Current: " + back);
            // With a step count of 1, the very next Next lands on the destination and ends the
            // animation.
            a.ChangeDestination(new Rectangle(5, 5, 5, 5), 1);
            Assert.Equal(new Rectangle(5, 5, 5, 5), a.Next());
            Assert.False(a.HasNext);
        }

        [Fact]
        public void RectanglesFromDragsAndTextAreNormalised()
        {
            // A drag from (40,60) by -30,-40 is turned into a top-left corner at (10,20) and a
            // positive size of 30x40.
            Assert.Equal(new Rectangle(10, 20, 30, 40), GuiRectangle.GetGuiRectangle(40, 60, -30, -40));
            Assert.Equal(new Rectangle(10, 20, 30, 40), GuiRectangle.GetGuiRectangle(10, 60, 30, -40));
            // Four comma-separated numbers are parsed, negative X included.
            Assert.Equal(new Rectangle(-5, 20, 640, 480), CaptureRegionProcessor.RegionFromStr("-5, 20, 640, 480"));
            // The Rectangle.ToString form of a rectangle parses back to the same rectangle.
            Assert.Equal(new Rectangle(1, 2, 3, 4), CaptureRegionProcessor.RegionFromStr(new Rectangle(1, 2, 3, 4).ToString()));
            // Text that is not four numbers, and null, both give Rectangle.Empty.
            Assert.Equal(Rectangle.Empty, CaptureRegionProcessor.RegionFromStr("1920x1080"));
            Assert.Equal(Rectangle.Empty, CaptureRegionProcessor.RegionFromStr(null));
        }

        [Fact]
        public void SettingPanelEditsMoveTheRegionAndEvenValueOnlyRoundsDown()
        {
            using (SelectRegionSettingForm panel = new SelectRegionSettingForm())
            {
                int changes = 0;
                // Counts SelectedRegionChanged events to prove that an unchanged value raises
                // none.
                panel.SelectedRegionChanged += delegate { changes++; };
                panel.SelectedRegion = new Rectangle(10, 20, 301, 201);
                Assert.Equal(1, changes);
                Assert.Equal(301m, panel.WidthBox.Value);
                panel.SelectedRegion = new Rectangle(10, 20, 301, 201);
                Assert.Equal(1, changes);

                // Editing a number box rewrites SelectedRegion and raises the change event.
                panel.WidthBox.Value = 400;
                Assert.Equal(new Rectangle(10, 20, 400, 201), panel.SelectedRegion);
                Assert.Equal(2, changes);

                // Switching EvenValueOnly on rounds the odd height 201 down to 200 at once; the
                // width 400 is already even.
                panel.EvenValueOnly = true;
                Assert.Equal(new Rectangle(10, 20, 400, 200), panel.SelectedRegion);
                panel.HeightBox.Value = 333;
                // An odd edit of 333 is stored as 332, and the box shows the rounded value too.
                Assert.Equal(new Rectangle(10, 20, 400, 332), panel.SelectedRegion);
                Assert.Equal(332m, panel.HeightBox.Value);
            }
        }

        [Fact]
        public void SelectScreenRegionReturnsTheDraggedRectangleAndEmptyOnRightClick()
        {
            SelectRegionSettingForm panel = new SelectRegionSettingForm();
            decimal shownWidth = 0;
            // Hover, press at (100,100), drag to (300,250) and release; width is 300-100=200 and
            // height 250-100=150. The width box is read before OK to show that the panel followed
            // the drag.
            Rectangle selected = Drive(panel,
                f => Mouse(f, "OnMouseMove", MouseButtons.None, 100, 100),
                f => Mouse(f, "OnMouseDown", MouseButtons.Left, 100, 100),
                f => Mouse(f, "OnMouseMove", MouseButtons.Left, 300, 250),
                f => Mouse(f, "OnMouseUp", MouseButtons.Left, 300, 250),
                f => { shownWidth = panel.WidthBox.Value; panel.OkButton.PerformClick(); });
            Assert.Equal(new Rectangle(100, 100, 200, 150), selected);
            Assert.Equal(200m, shownWidth);

            // Releasing the right button without a left drag cancels the selection and gives
            // Rectangle.Empty.
            Rectangle cancelled = Drive(new SelectRegionSettingForm(),
                f => Mouse(f, "OnMouseMove", MouseButtons.None, 400, 300),
                f => Mouse(f, "OnMouseUp", MouseButtons.Right, 400, 300));
            Assert.Equal(Rectangle.Empty, cancelled);
        }

        /// <summary>
        /// Runs SelectScreenRegion while a timer plays the steps on its selection form, one a tick.
        /// </summary>
        private static Rectangle Drive(SelectRegionSettingForm panel, params Action<Form>[] steps)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
            int ticks = 0;
            // A WinForms timer ticks on the UI thread, so it only fires while SelectScreenRegion
            // is pumping messages.
            using (Timer timer = new Timer { Interval = 150 })
            {
                timer.Tick += delegate
                {
                    Form form = null;
                    // The selection form may not be open yet; until it is, form stays null and the
                    // tick does nothing.
                    foreach (Form f in Application.OpenForms)
                    {
                        form = f is CaptureFormSelRegion ? f : form;
                    }
                    if (form != null && queue.Count > 0)
                    {
                        queue.Dequeue()(form);
                    }
                    else if (form != null && ++ticks > 40)
                    {
                        // Counted only once the queue is empty: more than 40 ticks of 150 ms,
                        // about six seconds, closes the form.
                        form.Close();
                    }
                };
                timer.Start();
                return CaptureRegionProcessor.SelectScreenRegion(panel);
            }
        }

        private static void Mouse(Form form, string handler, MouseButtons button, int x, int y)
        {
            // The cursor is moved as well, so code that reads Cursor.Position sees the same point
            // as the event arguments.
            Cursor.Position = new Point(x, y);
            // The handlers are protected on Control; a reflected call to these virtual methods
            // still runs the form's overrides.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }
    }
}
