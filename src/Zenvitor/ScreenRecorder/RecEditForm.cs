/*
 * Full-screen layered overlay on which the user draws and drags annotation elements, while a
 * global mouse hook delivers presses from anywhere on screen. A left press picks an existing
 * element or starts a new one of the kind set by EditMode; while an element holds the lock, input
 * goes to that element alone. Mouse move drags or resizes, and mouse up commits the new element.
 * Each change redraws the element list into a bitmap clipped to EditRegion and pushes it to the
 * layered window. Undo and redo use two memento stacks guarded by the isInUndoRedo flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder.BaseForms;
using Zenvitor.ScreenRecorder.Drawing;
using Zenvitor.ScreenRecorder.Edit;

namespace Zenvitor.ScreenRecorder
{
	public class RecEditForm : LayeredForm, IEditElementParent
	{
		#region Declaration
		/// <summary>
		/// Each memento's Restore reverses its change and returns the memento that reverses it
		/// again; Undo and Redo push that returned memento onto the other stack.
		/// </summary>
		private Stack<IEditMemto> undoStack = new Stack<IEditMemto>();
		private Stack<IEditMemto> redoStack = new Stack<IEditMemto>();

		private System.ComponentModel.IContainer components;
		#endregion

		#region Property

		public EditElement CurrentLockingElement
		{
			get;
			private set;
		}

		public EditMode EditMode
		{
			get
			{
                return editMode;
			}
			set
			{
				if (editMode != value)
				{
					editMode = value;
					OnEditModeChanged();
				}
			}
		}

        public bool ElementLock
        {
            get;
            private set;
        }






		/// <summary>
		/// Set while a memento is restored, so that AddElement or RemoveElement calls made during
		/// the restore are not recorded by MakeUndoable, and so that CanUndo and CanRedo report
		/// false meanwhile.
		/// </summary>
		bool isInUndoRedo = false;
		public event EventHandler EditModeChanged = delegate { };
		public bool CanUndo
		{
			get
			{
				return undoStack.Count > 0 && !isInUndoRedo;
			}
		}

		public bool CanRedo
		{
			get
			{
				return redoStack.Count > 0 && !isInUndoRedo;
			}
		}

		public bool EnableEditOperation
		{
			get;
			set;
		}

        /// <summary>
        /// Area where elements are drawn and new ones may start. It is compared against client
        /// coordinates, whereas ControlRegion is tested with the hook's raw screen coordinates.
        /// </summary>
        public Rectangle EditRegion
        {
            get
            {
				return this.editRegion;
			}
            set
            {
				if (editRegion != value)
                {
                    editRegion = value;
                }
            }
        }

        public Rectangle ControlRegion
        {
            get
            {
                return controlRegion;
            }
            set
            {
                controlRegion = value;
            }
        }
		#endregion

		private Edit.ElementsList Elements = new Edit.ElementsList();
		private Edit.EditMode editMode;

        private Point mouseStartPos = Point.Empty;
        private Point mouseLastPos = Point.Empty;
		private Rectangle editRegion = Rectangle.Empty;
		private Rectangle controlRegion = Rectangle.Empty;

		public RecEditForm()
		{
			this.InitializeComponent();

			ShowInTaskbar = false;
			TopMost = true;
			// Set form size with the primary screen.
			Bounds = Screen.PrimaryScreen.Bounds;

            ElementLock = false;
            DisableUserClose = true;
            EnableEditOperation = true;
		}

		#region public functions

        /// <summary>
        /// While an element holds the lock, mouse down, move and up go to that element instead of
        /// to the whole list.
        /// </summary>
        public void SetElementLock(Edit.EditElement lockingElement)
        {
            CurrentLockingElement = lockingElement;
            ElementLock = true;
        }

        public void CancelElementLock()
        {
            CurrentLockingElement = null;
            ElementLock = false;
        }

        /// <summary>
        /// Skips drawing while the edit region has no area. Otherwise it renders all elements into
        /// a form-sized bitmap clipped to EditRegion and hands it to UpdateLayeredWindow.
        /// </summary>
        public void UpdateShow()
        {
            if (EditRegion.Width == 0 || EditRegion.Height == 0)
            {
                return;
            }

            using (Bitmap theBitmap = new Bitmap(Width, Height))
            {
                // UpdateLayeredWindow needs per-pixel alpha, so drawing stops unless the bitmap
                // format is canonical and has an alpha channel.
                if (!Image.IsCanonicalPixelFormat(theBitmap.PixelFormat) 
                    || !Image.IsAlphaPixelFormat(theBitmap.PixelFormat))
                {
                    return;
                }
                using (Graphics g = Graphics.FromImage(theBitmap))
                {
                    g.SetClip(EditRegion);
                    Elements.Draw(g);
                    UpdateLayeredWindow(theBitmap);
                }
            }
        }

		/// <summary>
		/// With canUndo, one delete memento is recorded per element, so restoring all of them takes
		/// one Undo call each.
		/// </summary>
		public void RemoveAllElements(bool canUndo)
		{
			foreach (var eachElement in Elements)
			{
				eachElement.Selected = false;
				if (canUndo)
				{
					MakeUndoable(new DeleteElementMemto(this, eachElement));
				}
			}
			Elements.Clear();

			UpdateShow();
		}
		#endregion

		#region overrided functions

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				RegisterGloableMouseEvents();
			}
			catch (Exception exp)
			{
				Logger.Error("RecEditForm", "OnLoad", string.Format("Error in RegisterGloableMouseEvents, {0}.", exp.Message));
			}
		}

		/// <summary>
		/// Base handlers run first, so a handler that cancels the close leaves the hook in place.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (e.Cancel)
			{
				return;
			}
			try
			{
				UnregisterGloableMouseEvents();
			}
			catch (Exception exp)
			{
				Logger.Error("RecEditForm", "OnFormClosing", string.Format("Error in UnregisterGloableMouseEvents, {0}.", exp.Message));
			}
		}

		#endregion

		// We should make sure this form can get global mouse event, then send it to the edit elements
		#region Global Mouse Events Handlers
		private void RegisterGloableMouseEvents()
		{
			WindowsMouseHook.MouseHook.Monopolize = false;
			WindowsMouseHook.MouseHook.GlobalMouseDown += OnGlobalMouseDown;
			WindowsMouseHook.MouseHook.GlobalMouseMove += OnGlobalMouseMove;
			WindowsMouseHook.MouseHook.GlobalMouseUp += OnGlobalMouseUp;
			WindowsMouseHook.MouseHook.GlobalMouseClick += OnGloablMouseClick;
			WindowsMouseHook.MouseHook.Enabled = true;
			Logger.Info("RecEditForm", "RegisterGloableMouseEvents", "Gloable mouse events registered.");
		}

		private void UnregisterGloableMouseEvents()
		{
			// Uninstall the Hook
			WindowsMouseHook.MouseHook.Enabled = false;
			WindowsMouseHook.MouseHook.GlobalMouseDown -= OnGlobalMouseDown;
			WindowsMouseHook.MouseHook.GlobalMouseMove -= OnGlobalMouseMove;
			WindowsMouseHook.MouseHook.GlobalMouseUp -= OnGlobalMouseUp;
			WindowsMouseHook.MouseHook.GlobalMouseClick -= OnGloablMouseClick;
			Logger.Info("RecEditForm", "UnregisterGloableMouseEvents", "Gloable mouse events unregistered.");
		}
		private void OnGlobalMouseDown(object sender, WindowsMouseHook.MouseHook.MouseEventArgs e)
		{
			// The hook reports presses anywhere on screen, so they are ignored while the overlay
			// is hidden or editing is off.
			if (!Visible || !EnableEditOperation)
			{
				return;
			}

			Point mouseDownPos = PointToClient(new Point(e.X, e.Y));
			// mouseStartPos anchors the size of a new element, and mouseLastPos is the base for
			// drag offsets.
			mouseLastPos = mouseStartPos = mouseDownPos;

			if (e.Button == WindowsMouseHook.Buttons.Right)
			{
				// A right press outside the edit area or on the control area cancels editing.
				// Every element is notified, all are deselected and EditMode falls back to None.
				if (!EditRegion.Contains(mouseLastPos) || ControlRegion.Contains(e.X, e.Y))
				{
					// ToList is needed because the hier-click event may bring con-current access to the collection of Elements!
					Elements.ToList().ForEach(element =>
						{
							element.OnParentMouseLeftDown(mouseDownPos.X, mouseDownPos.Y);
						});

					DeSelectAllElements();
					EditMode = EditMode.None;
				}
			}
			else if(e.Button == WindowsMouseHook.Buttons.Left)
			{
				mouseDownElement = Elements.ClickableElementAt(mouseDownPos.X, mouseDownPos.Y);

				// When locked, a left press goes only to the locking element. On the control area,
				// only a TextElement still receives it, and the event is then marked handled.
				if (ElementLock && CurrentLockingElement != null)
				{
					if (!ControlRegion.Contains(e.X, e.Y))
					{
						CurrentLockingElement.OnParentMouseLeftDown(mouseDownPos.X, mouseDownPos.Y);
					}
					else if (CurrentLockingElement is TextElement)
					{
						CurrentLockingElement.OnParentMouseLeftDown(mouseDownPos.X, mouseDownPos.Y);
						e.Handled = true;
					}
				}
				else if (EditRegion.Contains(mouseDownPos))
				{
					// Short-circuiting keeps presses on the control area from creating elements.
					// The event is marked handled only when the press hits an element or starts a
					// new drawing.
					if (!ControlRegion.Contains(e.X, e.Y) && MouseDownInValidDrawingArea(mouseDownPos))					
					{
						e.Handled = true;
					}
				}
			}


		}
		/// <summary>
		/// Returns true when the press hit an existing element or when EditMode yields a new
		/// element. CreateElement returns null for other modes, such as None, which gives false.
		/// </summary>
		private bool MouseDownInValidDrawingArea(Point mouseDownPos)
		{
            if (mouseDownElement != null)
            {
                return true;
            }

            drawingElement = CreateElement();
            if (drawingElement == null)
            {
                return false;
            }

            drawingElement.Location = mouseDownPos;
            drawingElement.HandleDrawingMouseDown(mouseDownPos);
            drawingElement.Selected = true;

            // Elements that are complete on one click get an undo record at once and are not
            // tracked further. Others are added without undo and kept in drawingElement until
            // mouse up.
            if (drawingElement.DrawOnClick)
            {
                AddElement(drawingElement, true);
                drawingElement.Show();
                drawingElement = null;
            }
            else
            {
                AddElement(drawingElement, false);
            }
            return true;
        }
		private void OnGlobalMouseMove(object sender, WindowsMouseHook.MouseHook.MouseEventArgs e)
		{
			if (!Visible || !EnableEditOperation)
			{
				return;
			}

			Point mouseMovePos = PointToClient(new Point(e.X, e.Y));

			// A locked element gets every move, but it is dragged only if the press also hit it
			// and it can move.
			if (ElementLock && CurrentLockingElement != null)
			{
				CurrentLockingElement.OnParentMouseMove(mouseMovePos.X, mouseMovePos.Y);
				if (mouseDownElement == CurrentLockingElement && mouseDownElement.CanMove)
				{
					MoveElement(mouseDownElement, mouseMovePos);
				}
				UpdateShow();
			}
			else
			{
				if (mouseDownElement != null && mouseDownElement.CanMove)
				{
					MoveElement(mouseDownElement, mouseMovePos);
					UpdateShow();
				}
				else if (drawingElement != null)
				{
					// Size goes negative when dragging up or left: a start at (100, 100) and a
					// move to (80, 130) give Size(-20, 30).
					drawingElement.Size = new Size(mouseMovePos.X - mouseStartPos.X, mouseMovePos.Y - mouseStartPos.Y);

					drawingElement.HandleDrawingMouseMove(mouseMovePos);
					UpdateShow();
				}
			}
		}

		private void OnGlobalMouseUp(object sender, WindowsMouseHook.MouseHook.MouseEventArgs e)
		{
			if (!Visible || !EnableEditOperation)
			{
				return;
			}


			Point mouseUpPos = PointToClient(new Point(e.X, e.Y));
			if(e.Button == WindowsMouseHook.Buttons.Left)
			{
				mouseDownElement = null;

				if (drawingElement != null)
				{
					// Runs before HandleDrawingMouseUp and before drawingElement is cleared,
					// because it reads that field.
					FinishDrawingNewElement();
					drawingElement.HandleDrawingMouseUp(mouseUpPos);
					drawingElement = null;
				}

				if (ElementLock && CurrentLockingElement != null)
				{
					CurrentLockingElement.OnParentMouseLeftUp(mouseUpPos.X, mouseUpPos.Y);
				}
				else
				{
					// Unlocked elements receive the hook's raw screen coordinates, not client
					// coordinates.
					Elements.OnMouseLeftUp(e.X, e.Y);
				}
            }

            UpdateShow();
        }


		private EditElement drawingElement = null;
		private EditElement mouseDownElement = null;

		/// <summary>
		/// The element was added without undo during the drag. It is taken out and added back with
		/// an undo record only if its width or height is nonzero, so a click without movement
		/// leaves nothing behind.
		/// </summary>
		private void FinishDrawingNewElement()
		{
			RemoveElement(drawingElement, false, false);

			if (drawingElement.Width != 0 || drawingElement.Height != 0)
			{
				drawingElement.Selected = false;
				AddElement(drawingElement, true);
			}
		}

		private void OnGloablMouseClick(object sender, WindowsMouseHook.MouseHook.MouseEventArgs e)
		{
			if (!Visible)
			{
				return;
			}

			if (ElementLock && CurrentLockingElement != null && CurrentLockingElement.Bounds.Contains(e.X, e.Y))
			{
				return;
			}
        }
		#endregion

		#region Element Operations
		private EditElement CreateElement()
		{
			EditElement element = null;
			switch (editMode)
			{
				case EditMode.Line:
					element = new LineElement();
					break;
				case EditMode.Rectangle:
					element = new RectangleElement();
					break;
				case EditMode.Text:
					element = new TextElement();
					break;
				case EditMode.Brush:
					element = new BrushElement();
					break;
				case EditMode.Highlighter:
					element = new HighlighterElement();
					break;
				case EditMode.Ellipse:
					element = new EllipseElement();
					break;
				case EditMode.Arrow:
					element = new ArrowElement();
					break;
			}

			if (element != null)
			{
				element.Parent = this;
			}
			return element;
		}

		private void DeSelectAllElements()
		{
			Elements.DeSelect();
		}

		public void AddElement(EditElement element, bool canUndo)
		{
			Elements.Add(element);
			if (canUndo)
			{
				MakeUndoable(new AddElementMemto(this, element));
			}

            UpdateShow();
		}

		public void RemoveElement(EditElement element, bool canUndo)
		{
			RemoveElement(element, canUndo, true);
		}

		private void RemoveElement(EditElement element, bool canUndo, bool updateShow)
		{
			Elements.Remove(element);
			if (canUndo)
			{
				MakeUndoable(new DeleteElementMemto(this, element));
			}

            if (updateShow)
            {
                UpdateShow();
            }
		}

		/// <summary>
		/// Removes an element without an undo record, and also drops the newest undo entry if that
		/// entry belongs to the element. On an empty undo stack Peek throws, and the empty catch
		/// absorbs it.
		/// </summary>
		public void RemoveSpecialElement(EditElement element)
		{
			Elements.Remove(element);

			this.isInUndoRedo = true;
			try
			{
				if (this.undoStack.Peek().Element == element)
				{
					this.undoStack.Pop();
				}
			}
			catch 
			{ }
			this.isInUndoRedo = false;

		}

		/// <summary>
		/// Moves by the change since the previous move: a press at (10, 10), then moves to (15, 12)
		/// and (16, 12), give MoveBy(5, 2) and MoveBy(1, 0).
		/// </summary>
		private void MoveElement(EditElement element, Point mouseMovePos)
		{
			if (element == null)
			{
				return;
			}

            int offsetX = mouseMovePos.X - mouseLastPos.X;
            int offsetY = mouseMovePos.Y - mouseLastPos.Y;

            mouseLastPos = mouseMovePos;
            element.MoveBy(offsetX, offsetY);
		}
		#endregion

		#region Undo/Redo
		/// <summary>
		/// Waits, pumping messages every 50 ms, until a running undo or redo ends, then empties
		/// both stacks with the flag set.
		/// </summary>
		public void ClearUndoRedoState()
		{
			while (isInUndoRedo)
			{
				System.Threading.Thread.Sleep(50);
				// Let the UI updated.
				Application.DoEvents();
			}
			isInUndoRedo = true;
			this.undoStack.Clear();
			this.redoStack.Clear();
			isInUndoRedo = false;
		}
		/// <summary>
		/// Recording a new change empties the redo stack, so redo is possible only right after
		/// undos.
		/// </summary>
		public void MakeUndoable(IEditMemto memto)
		{
			if (isInUndoRedo || memto == null)
			{
				return;
			}
			this.redoStack.Clear();
			undoStack.Push(memto);
		}

		/// <summary>
		/// If Restore throws, the popped memento is pushed nowhere, and the flag is still cleared
		/// afterwards.
		/// </summary>
		public void Undo()
		{
			if (!CanUndo)
			{
				return;
			}
			this.isInUndoRedo = true;
			try
			{
				IEditMemto memto = this.undoStack.Pop();
				IEditMemto redoMemto = memto.Restore();
				this.redoStack.Push(redoMemto);
			}
			catch
			{
			}

			this.isInUndoRedo = false;
		}

		public void Redo()
		{
			if (!CanRedo)
			{
				return;
			}
			this.isInUndoRedo = true;
			try
			{
				IEditMemto memto = this.redoStack.Pop();
				IEditMemto undoMemto = memto.Restore();
				this.undoStack.Push(undoMemto);
			}
			catch
			{ }
			this.isInUndoRedo = false;

		}
		#endregion



		#region some events handler
		/// <summary>
		/// Changing mode deselects every element and redraws before EditModeChanged subscribers
		/// run.
		/// </summary>
		private void OnEditModeChanged()
		{
			// deselet all element.
			if (Elements.Count > 0)
			{
				DeSelectAllElements();
				UpdateShow();
			}
			EditModeChanged(this, EventArgs.Empty);
		}
		#endregion

		#region Windows Designed code
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// RecEditForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.DoubleBuffered = true;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "RecEditForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "RecEditForm";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
