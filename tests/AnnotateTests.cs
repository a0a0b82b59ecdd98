/*
 * Drives the annotation form's mouse handlers and undo history, and the number combo box, without
 * real input. The tests call the form's private global mouse handlers through reflection, passing
 * screen points converted from form-client points. They then read the private element list to
 * check what each gesture left behind. Each test builds its own shown form from NewEditForm and
 * closes it at the end, so no elements or history carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zenvitor.ScreenRecorder;
using Zenvitor.ScreenRecorder.Controls;
using Zenvitor.ScreenRecorder.Edit;
using Zenvitor.ScreenRecorder.WindowsMouseHook;

namespace Tests
{
    public class AnnotateTests
    {
        /// <summary>
        /// A shown edit form over the region (0,0)-(800,600) with the toolbar at (900,0,100,50).
        /// </summary>
        private static RecEditForm NewEditForm()
        {
            RecEditForm form = new RecEditForm();
            form.EditRegion = new Rectangle(0, 0, 800, 600);
            form.ControlRegion = new Rectangle(900, 0, 100, 50);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Invokes a private instance handler by name with a null sender and a hook event carrying
        /// screen coordinates. The handler name must match a method of RecEditForm exactly, or
        /// GetMethod returns null and Invoke throws.
        /// </summary>
        private static void Mouse(RecEditForm form, string handler, Buttons button, int x, int y)
        {
            typeof(RecEditForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, new MouseHook.MouseEventArgs(button, x, y) });
        }

        /// <summary>
        /// Presses at the first point, moves through every later point including the last, and
        /// releases at the last. A single point gives only a press and a release, with no move:
        /// Drag(form, (500,500)) is a click.
        /// </summary>
        private static void Drag(RecEditForm form, params Point[] points)
        {
            Point first = form.PointToScreen(points[0]);
            Mouse(form, "OnGlobalMouseDown", Buttons.Left, first.X, first.Y);
            foreach (Point p in points.Skip(1))
            {
                Point s = form.PointToScreen(p);
                Mouse(form, "OnGlobalMouseMove", Buttons.None, s.X, s.Y);
            }
            Point last = form.PointToScreen(points[points.Length - 1]);
            Mouse(form, "OnGlobalMouseUp", Buttons.Left, last.X, last.Y);
        }

        private static List<EditElement> Elements(RecEditForm form)
        {
            // Reads the private Elements field by reflection. ToList copies it, so a snapshot
            // taken before Undo or Redo does not change afterwards.
            return ((ElementsList)typeof(RecEditForm).GetField("Elements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).ToList();
        }

        [Fact]
        public void EachDragModeDrawsOneElementOfItsKindAndAStillDragDrawsNone()
        {
            using (RecEditForm form = NewEditForm())
            {
                var modes = new Dictionary<EditMode, Type>
                {
                    { EditMode.Line, typeof(LineElement) }, { EditMode.Rectangle, typeof(RectangleElement) },
                    { EditMode.Brush, typeof(BrushElement) }, { EditMode.Highlighter, typeof(HighlighterElement) },
                    { EditMode.Ellipse, typeof(EllipseElement) }, { EditMode.Arrow, typeof(ArrowElement) },
                };
                // Each mode's drag starts 70 pixels lower than the last, so its shape cannot
                // overlap an earlier one. The six drags start at y = 20, 90, ..., 370; the last
                // ends at y = 410, still inside the 600-pixel region.
                int y = 20;
                foreach (var mode in modes)
                {
                    form.EditMode = mode.Key;
                    Drag(form, new Point(20, y), new Point(60, y + 10), new Point(120, y + 40));
                    Assert.IsType(mode.Value, Elements(form).Last());
                    y += 70;
                }
                // One element per mode shows that no drag added more than one element.
                Assert.Equal(modes.Count, Elements(form).Count);

                // A press and release at one point, and a drag that comes back to its start, leave nothing.
                form.EditMode = EditMode.Rectangle;
                Drag(form, new Point(500, 500));
                // The drag moves away but ends at its start; with None mode below, all three
                // gestures must leave the count at six.
                Drag(form, new Point(500, 500), new Point(560, 540), new Point(500, 500));
                form.EditMode = EditMode.None;
                Drag(form, new Point(600, 500), new Point(650, 550));
                Assert.Equal(modes.Count, Elements(form).Count);
                form.Close();
            }
        }

        [Fact]
        public void UndoRemovesRedoRestoresAndClearIsUndoneElementByElement()
        {
            using (RecEditForm form = NewEditForm())
            {
                form.EditMode = EditMode.Line;
                Drag(form, new Point(10, 10), new Point(100, 10));
                Drag(form, new Point(10, 50), new Point(100, 50));
                // Kept so that Redo can be checked to restore this same instance, not an equal
                // copy.
                EditElement second = Elements(form)[1];

                form.Undo();
                Assert.Single(Elements(form));
                Assert.True(form.CanRedo);
                form.Redo();
                Assert.Same(second, Elements(form)[1]);

                form.RemoveAllElements(true);
                Assert.Empty(Elements(form));
                // After clearing two elements, two Undo steps are needed to bring both back, one
                // per element.
                form.Undo();
                form.Undo();
                Assert.Equal(2, Elements(form).Count);

                // A new edit drops the redo history.
                form.Undo();
                Drag(form, new Point(10, 90), new Point(100, 90));
                Assert.False(form.CanRedo);
                form.Close();
            }
        }

        [Fact]
        public void TextElementTakesItsTextFromTheInputFormAndEmptyTextLeavesNoUndoStep()
        {
            using (RecEditForm form = NewEditForm())
            {
                form.EditMode = EditMode.Text;
                // A click in Text mode opens the text input form and locks the elements until the
                // text is committed.
                Drag(form, new Point(200, 200));
                RecTextInputForm input = Application.OpenForms.OfType<RecTextInputForm>().Single();
                Assert.True(form.ElementLock);
                // The input form's first control holds the text that the element takes.
                input.Controls[0].Text = "Hello";
                Point outside = form.PointToScreen(new Point(600, 500));
                // A press and release outside the input commits the text, closes the input form
                // and releases the lock.
                Mouse(form, "OnGlobalMouseDown", Buttons.Left, outside.X, outside.Y);
                Mouse(form, "OnGlobalMouseUp", Buttons.Left, outside.X, outside.Y);

                TextElement text = Assert.IsType<TextElement>(Elements(form).Single());
                Assert.Equal("Hello", text.Text);
                Assert.False(form.ElementLock);
                Assert.Empty(Application.OpenForms.OfType<RecTextInputForm>());
                // A point 10 pixels right of and below the click lies inside the committed text
                // element.
                Assert.True(text.HitTest(210, 210));

                // A second text click is committed with no text typed. The count staying at one,
                // and a single Undo emptying the list, show that the empty text added neither an
                // element nor an undo step.
                Drag(form, new Point(300, 400));
                Mouse(form, "OnGlobalMouseDown", Buttons.Left, outside.X, outside.Y);
                Mouse(form, "OnGlobalMouseUp", Buttons.Left, outside.X, outside.Y);
                Assert.Single(Elements(form));
                form.Undo();
                Assert.Empty(Elements(form));
                form.Close();
            }
        }

        [Fact]
        public void NumberComboBoxAddsMissingNumbersSortedAndFollowsTheSelection()
        {
            using (ToolStripNumberComboBox box = new ToolStripNumberComboBox())
            {
                // "08" and the non-number "x" test how existing items are read: adding 4 leaves
                // "2", "4", "8", "16". So "08" is rewritten as "8" and "x" is dropped.
                box.Items.AddRange(new object[] { "2", "08", "x", "16" });
                List<string> changes = new List<string>();
                box.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

                box.SelectedNum = 4;
                Assert.Equal(new[] { "2", "4", "8", "16" }, box.Items.Cast<object>().Select(o => o.ToString()).ToArray());
                Assert.Equal(1, box.SelectedIndex);
                Assert.Contains("SelectedNum", changes);
                Assert.True(box.HasNum(8));
                Assert.False(box.HasNum(3));

                // 8 already appears, so no item is added and only the selection moves, to index 2.
                box.SelectedNum = 8;
                Assert.Equal(4, box.Items.Count);
                Assert.Equal(2, box.SelectedIndex);

                // Selecting by index works the other way and updates SelectedNum.
                box.SelectedIndex = 3;
                Assert.Equal(16, box.SelectedNum);
            }
            using (ToolStripNumberComboBox box = new ToolStripNumberComboBox())
            {
                box.Items.AddRange(new object[] { "2", "08" });
                // Selecting a number that already appears leaves the items as they were, so "08"
                // keeps its spelling here.
                box.SelectedNum = 8;
                Assert.Equal(new[] { "2", "08" }, box.Items.Cast<object>().Select(o => o.ToString()).ToArray());
                Assert.Equal(1, box.SelectedIndex);
            }
        }
    }
}
