/*
 * A generic combo box control that, when its handle is first created, builds a rounded image
 * button filling the control, with a text box inside it for the editable style. The button's look
 * is first copied from this control's properties and then kept in step through data bindings,
 * which use the PropertyChanged events the setters raise. Pressing the button builds a new list
 * box from a copy of Items and shows it in a WPopup. Picking an entry sets SelectedItem, which
 * rewrites Text and raises SelectedItemChanged and then SelectedIndexChanged. While the popup is
 * open, the button's Tag holds it and DroppedDown is true, which flips the arrow drawn on the
 * button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Zenvitor.Infrastructure;
using Zenvitor.Infrastructure.Extension;


namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>A combo box drawn as a themed button, whose list opens in a WPopup.
    /// </summary>
    public class WUCComboBox<TItem> : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Owns the tooltip, so disposing this container in Dispose also disposes the tooltip.
        /// </summary>
        private readonly IContainer _components;
        /// <summary>
        /// Shows the full text over the button, because the button itself may show the text cut
        /// short with an ellipsis.
        /// </summary>
        private readonly ToolTip _toolTip;

        /// <summary>
        /// Null until OnCreateControl runs, so GetPreferredSize must check it before use.
        /// </summary>
        WImageButtonRoundCorner btBackground;


        #region properties

        /// <summary>
        /// The DropDown-suffixed properties are not bound to anything; they are read each time the
        /// popup is built, so a change shows at the next opening.
        /// </summary>
        private ContentAlignment _textAlignDropDown;
        public ContentAlignment TextAlignDropDown
        {
            get { return _textAlignDropDown; }
            set
            {
                _textAlignDropDown = value;
                OnPropertyChanged(() => TextAlignDropDown);
            }
        }

        private Color _normalForeColorDropDown;
        public Color NormalForeColorDropDown
        {
            get { return _normalForeColorDropDown; }
            set
            {
                _normalForeColorDropDown = value;
                OnPropertyChanged(() => NormalForeColorDropDown);
            }
        }

        private Color _downForeColorDropDown;
        public Color DownForeColorDropDown
        {
            get { return _downForeColorDropDown; }
            set
            {
                _downForeColorDropDown = value;
                OnPropertyChanged(() => DownForeColorDropDown);
            }
        }

        private Color _hoverForeColorDropDown;
        public Color HoverForeColorDropDown
        {
            get { return _hoverForeColorDropDown; }
            set
            {
                _hoverForeColorDropDown = value;
                OnPropertyChanged(() => HoverForeColorDropDown);
            }
        }

        private Color _normalBackColorDropDown;
        public Color NormalBackColorDropDown
        {
            get { return _normalBackColorDropDown; }
            set
            {
                _normalBackColorDropDown = value;
                OnPropertyChanged(() => NormalBackColorDropDown);
            }
        }

        private Color _downBackColorDropDown;
        public Color DownBackColorDropDown
        {
            get { return _downBackColorDropDown; }
            set
            {
                _downBackColorDropDown = value;
                OnPropertyChanged(() => DownBackColorDropDown);
            }
        }

        private Color _hoverBackColorDropDown;
        public Color HoverBackColorDropDown
        {
            get { return _hoverBackColorDropDown; }
            set
            {
                _hoverBackColorDropDown = value;
                OnPropertyChanged(() => HoverBackColorDropDown);
            }
        }

        private Color _normalBorderColorDropDown;
        public Color NormalBorderColorDropDown
        {
            get { return _normalBorderColorDropDown; }
            set
            {
                _normalBorderColorDropDown = value;
                OnPropertyChanged(() => NormalBorderColorDropDown);
            }
        }

        private Color _downBorderColorDropDown;
        public Color DownBorderColorDropDown
        {
            get { return _downBorderColorDropDown; }
            set
            {
                _downBorderColorDropDown = value;
                OnPropertyChanged(() => DownBorderColorDropDown);
            }
        }

        private Color _hoverBorderColorDropDown;
        public Color HoverBorderColorDropDown
        {
            get { return _hoverBorderColorDropDown; }
            set
            {
                _hoverBorderColorDropDown = value;
                OnPropertyChanged(() => HoverBorderColorDropDown);
            }
        }

        private ArcRadiusF _cornerRadiusDropDown;
        public ArcRadiusF CornerRadiusDropDown
        {
            get { return _cornerRadiusDropDown; }
            set
            {
                _cornerRadiusDropDown = value;
                OnPropertyChanged(() => CornerRadiusDropDown);
            }
        }


        

        /// <summary>
        /// The properties from here on are copied into the button when it is created and then kept
        /// in step through bindings, except ArrowImage, which is read directly.
        /// </summary>
        private ContentAlignment _textAlign;
        public ContentAlignment TextAlign
        {
            get { return _textAlign; }
            set
            {
                _textAlign = value;
                OnPropertyChanged(() => TextAlign);
            }
        }

        private ContentAlignment _imageAlign;
        public ContentAlignment ImageAlign
        {
            get { return _imageAlign; }
            set
            {
                _imageAlign = value;
                OnPropertyChanged(() => ImageAlign);
            }
        }

        private Color _normalForeColor;
        public Color NormalForeColor
        {
            get { return _normalForeColor; }
            set
            {
                _normalForeColor = value;
                OnPropertyChanged(() => NormalForeColor);
            }
        }

        private Color _downForeColor;
        public Color DownForeColor
        {
            get { return _downForeColor; }
            set
            {
                _downForeColor = value;
                OnPropertyChanged(() => DownForeColor);
            }
        }

        private Color _hoverForeColor;
        public Color HoverForeColor
        {
            get { return _hoverForeColor; }
            set
            {
                _hoverForeColor = value;
                OnPropertyChanged(() => HoverForeColor);
            }
        }

        private Color _normalBackColor;
        public Color NormalBackColor
        {
            get { return _normalBackColor; }
            set
            {
                _normalBackColor = value;
                OnPropertyChanged(() => NormalBackColor);
            }
        }

        private Color _downBackColor;
        public Color DownBackColor
        {
            get { return _downBackColor; }
            set
            {
                _downBackColor = value;
                OnPropertyChanged(() => DownBackColor);
            }
        }

        private Color _hoverBackColor;
        public Color HoverBackColor
        {
            get { return _hoverBackColor; }
            set
            {
                _hoverBackColor = value;
                OnPropertyChanged(() => HoverBackColor);
            }
        }

        private Color _disableBackColor;
        public Color DisableBackColor
        {
            get { return _disableBackColor; }
            set
            {
                _disableBackColor = value;
                OnPropertyChanged(() => DisableBackColor);
            }
        }

        private Color _normalBorderColor;
        public Color NormalBorderColor
        {
            get { return _normalBorderColor; }
            set
            {
                _normalBorderColor = value;
                OnPropertyChanged(() => NormalBorderColor);
            }
        }

        private Color _downBorderColor;
        public Color DownBorderColor
        {
            get { return _downBorderColor; }
            set
            {
                _downBorderColor = value;
                OnPropertyChanged(() => DownBorderColor);
            }
        }

        private Color _hoverBorderColor;
        public Color HoverBorderColor
        {
            get { return _hoverBorderColor; }
            set
            {
                _hoverBorderColor = value;
                OnPropertyChanged(() => HoverBorderColor);
            }
        }

        private Color _disableBorderColor;
        public Color DisableBorderColor
        {
            get { return _disableBorderColor; }
            set
            {
                _disableBorderColor = value;
                OnPropertyChanged(() => DisableBorderColor);
            }
        }

        private ArcRadiusF _cornerRadius;
        public ArcRadiusF CornerRadius
        {
            get { return _cornerRadius; }
            set
            {
                _cornerRadius = value;
                OnPropertyChanged(() => CornerRadius);
            }
        }

        private Image _normalImage;
        public Image NormalImage
        {
            get { return _normalImage; }
            set
            {
                _normalImage = value;
                OnPropertyChanged(() => NormalImage);
            }
        }

        private Image _downImage;
        public Image DownImage
        {
            get { return _downImage; }
            set
            {
                _downImage = value;
                OnPropertyChanged(() => DownImage);
            }
        }

        private Image _hoverImage;
        public Image HoverImage
        {
            get { return _hoverImage; }
            set
            {
                _hoverImage = value;
                OnPropertyChanged(() => HoverImage);
            }
        }

        private Image _disableImage;
        public Image DisableImage
        {
            get { return _disableImage; }
            set
            {
                _disableImage = value;
                OnPropertyChanged(() => DisableImage);
            }
        }

        /// <summary>
        /// Not bound to the button: the Paint handler draws it, and the text Format handler
        /// subtracts its width when shortening the text.
        /// </summary>
        private Image _arrowImage;
        public Image ArrowImage
        {
            get { return _arrowImage; }
            set
            {
                _arrowImage = value;
                OnPropertyChanged(() => ArrowImage);
            }
        }

        private AnchorStyles _borderSides;
        public AnchorStyles BorderSides
        {
            get { return _borderSides; }
            set
            {
                _borderSides = value;
                OnPropertyChanged(() => BorderSides);
            }
        }

        private Color _borderColor;
        public Color BorderColor
        {
            get { return _borderColor; }
            set
            {
                _borderColor = value;
                OnPropertyChanged(() => BorderColor);
            }
        }


        /// <summary>
        /// Controls the inner text box through a binding: DropDown makes it visible and
        /// DropDownList hides it.
        /// </summary>
        private ComboBoxStyle _dropDownStyle;
        public ComboBoxStyle DropDownStyle
        {
            get { return _dropDownStyle; }
            set
            {
                // Simple is rejected here, so the visibility binding only ever sees DropDown or
                // DropDownList.
                if (value == ComboBoxStyle.Simple)
                    throw new NotSupportedException("ComboBoxStyle.Simple");

                _dropDownStyle = value;
                OnPropertyChanged(() => DropDownStyle);
            }
        }

        /// <summary>
        /// Set only by the popup's Opened and Closed handlers.
        /// </summary>
        private bool _droppedDown;
        public bool DroppedDown
        {
            get { return _droppedDown; }
            private set
            {
                // Returning early on an unchanged value skips both the repaint and the change
                // notification.
                if (_droppedDown == value) return;
                _droppedDown = value;
                Invalidate();
                OnPropertyChanged(() => DroppedDown);
            }
        }


        /// <summary>
        /// Given in unscaled pixels; it is multiplied by the vertical DPI scale when the list is
        /// built, so 18 at a scale of 1.5 becomes 27.
        /// </summary>
        public int ItemHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Caps the number of rows the popup shows; with more items than this, the list also gets
        /// 20 px of extra width.
        /// </summary>
        public int MaxDropDownItems
        {
            get;
            set;
        }

        /// <summary>
        /// When false, a single click closes the popup; when true, only a double click does.
        /// </summary>
        public bool CloseOnDoubleClick
        {
            get;
            set
                ;
        }

        private BindingList<TItem> _itemsCollection;
        /// <summary>
        /// Created on first access; the Synchronized attribute locks the instance, so concurrent
        /// first reads still get the same list.
        /// </summary>
        public BindingList<TItem> Items
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _itemsCollection ?? (_itemsCollection = new BindingList<TItem>());
            }
        }

        /// <summary>
        /// Derived on each read from the position of SelectedItem, so it is -1 when that item is
        /// not in Items. With duplicate items, it is the index of the first equal item.
        /// </summary>
        public int SelectedIndex
        {
            get { return Items.IndexOf(SelectedItem); }
            set
            {
                // Values outside the range tested by Between leave the selection unchanged.
                if (value.Between(-1, Items.Count))
                    SelectedItem = Items[value];
            }
        }

        private TItem _selectedItem;
        /// <summary>
        /// The setter has no equality check, so assigning the current item again still rewrites
        /// Text and raises both events.
        /// </summary>
        public TItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                var oldValue = _selectedItem;

                _selectedItem = value;
                // Force a refresh of the Text property.
                Text = null;
                // Convert.ToString turns a null item into an empty string, so clearing the
                // selection leaves Text empty.
                Text = Convert.ToString(SelectedItem);

                // The item event is raised before the index event. Both indexes come from IndexOf,
                // so an old or new item missing from Items is reported as -1.
                var itemHandler = SelectedItemChanged;
                if (itemHandler != null)
                    itemHandler(this, new SelectedItemChangedEventArgs<TItem>(oldValue, SelectedItem));

                var indexHandler = SelectedIndexChanged;
                if (indexHandler != null)
                    indexHandler(this, new SelectedItemChangedEventArgs<int>(Items.IndexOf(oldValue), Items.IndexOf(SelectedItem)));
            }
        }

        /// <summary>
        /// Raised after SelectedItemChanged on every SelectedItem assignment, even when neither
        /// index changes.
        /// </summary>
        public event EventHandler<SelectedItemChangedEventArgs<int>> SelectedIndexChanged;

        /// <summary>
        /// Shared by both selection events, typed with TItem for the item event and with int for
        /// the index event.
        /// </summary>
        public class SelectedItemChangedEventArgs<T> : EventArgs
        {
            public T OldValue { get; private set; }
            public T NewValue { get; private set; }

            public SelectedItemChangedEventArgs(T oldValue, T newValue)
            {
                OldValue = oldValue;
                NewValue = newValue;
            }
        }

        public event EventHandler<SelectedItemChangedEventArgs<TItem>> SelectedItemChanged;
        /// <summary>
        /// 100 by 26 px, which matches the worked example for the text width.
        /// </summary>
        protected override Size DefaultSize
        {
            get
            {
                return new Size(100, 26);
            }
        }

        /// <summary>
        /// Returning false stops the focus rectangle from being drawn.
        /// </summary>
        protected override bool ShowFocusCues
        {
            get
            {
                return false;
            }
        }
        #endregion


        #region ctor init

        /// <summary>
        /// Sets defaults and wires events. Setters run before anything subscribes to
        /// PropertyChanged, and the child controls do not exist until OnCreateControl.
        /// </summary>
        public WUCComboBox()
        {
            _components = new Container();
            _toolTip = new ToolTip(_components) { ShowAlways = true };
            DropDownStyle = ComboBoxStyle.DropDownList;
            MaxDropDownItems = 8;
            ItemHeight = 18;
            TextAlign = ContentAlignment.MiddleLeft;
            ImageAlign = ContentAlignment.MiddleLeft;
            AutoSize = false;
            Font = GlobalFonts.Font12;
            DoubleBuffered = true;

            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.Opaque, false);
            Margin = Padding = Padding.Empty;

            BackColor = ForeColor = Color.Transparent;


            // Picks the first entry automatically when an item arrives at index 0 while Text is
            // empty. For example, adding "A" to an empty list selects "A" and sets Text to "A".
            Items.ListChanged += (sender, args) =>
            {
                if (args.NewIndex == 0 && args.ListChangedType == ListChangedType.ItemAdded && string.IsNullOrEmpty(this.Text))
                    SelectedIndex = 0;
            };
            // Covers the case where items were added while Text was already set: if nothing is
            // selected on load, the first entry is taken.
            Load += (sender, args) =>
            {
                if (SelectedIndex == -1 && Items.Count > 0)
                    SelectedIndex = 0;
            };
            // Resets the parent's cursor to its default when the pointer enters.
            MouseEnter += (o, eventArgs) =>
            {
                if (o is Control && ((Control) o).Parent != null)
                {
                    ((Control) o).Parent.ResetCursor();
                }
            };
            // Forwards mouse events from each direct child to this control, so handlers attached
            // to the combo box also fire over the button. The text box is added to the button, not
            // to this control, so it is not covered here.
            ControlAdded += (sender, args) =>
            {
                var control = sender as WUCComboBox<TItem>;
                if (control != null)
                {
                    args.Control.MouseEnter += (o, eventArgs) =>
                    {
                        control.OnMouseEnter(EventArgs.Empty);
                    };
                    args.Control.MouseLeave += (o, eventArgs) =>
                    {
                        control.OnMouseLeave(EventArgs.Empty);
                    };
                    args.Control.MouseDown += (o, eventArgs) =>
                    {
                        // The child's event coordinates are relative to the child, so the current
                        // screen position is converted to this control's client space instead.
                        var point = control.PointToClient(Control.MousePosition);
                        control.OnMouseDown(new MouseEventArgs(eventArgs.Button, eventArgs.Clicks, point.X, point.Y, eventArgs.Delta));
                    };
                    args.Control.MouseUp += (o, eventArgs) =>
                    {
                        var point = control.PointToClient(Control.MousePosition);
                        control.OnMouseUp(new MouseEventArgs(eventArgs.Button, eventArgs.Clicks, point.X, point.Y, eventArgs.Delta));
                    };
                }
            };

        }

        /// <summary>
        /// The tooltip is freed through the container; child controls are left to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _components != null)
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the button, its bindings and the text box before calling the base method, so the
        /// controls exist by the time creation finishes.
        /// </summary>
        protected override void OnCreateControl()
        {
            SuspendLayout();
            // The initializer copies the current values once; the bindings below then follow later
            // changes to the same properties.
            this.btBackground = new WImageButtonRoundCorner
            {
                Dock = DockStyle.Fill,
                TextImageRelation = TextImageRelation.ImageBeforeText,

                Font = Font,
                ImageAlign = ImageAlign,
                TextAlign = TextAlign,
                NormalForeColor = NormalForeColor,
                DownForeColor = DownForeColor,
                HoverForeColor = HoverForeColor,

                NormalBackColor = NormalBackColor,
                DownBackColor = DownBackColor,
                HoverBackColor = HoverBackColor,
                DisableBackColor = DisableBackColor,

                NormalBorderColor = NormalBorderColor,
                DownBorderColor = DownBorderColor,
                HoverBorderColor = HoverBorderColor,
                DisableBorderColor = DisableBorderColor,

                CornerRadius = CornerRadius,


                BorderSides = BorderSides,
                BorderColor = BorderColor,


                NormalImage = NormalImage,
                DownImage = DownImage,
                HoverImage = HoverImage,
                DisableImage = DisableImage
            };

            // Each call binds the button property named by the first lambda to the property of
            // this control named by the last lambda.
            btBackground.AddDataBinding(
                    control => control.ImageAlign,
                    this,
                    control => control.ImageAlign);
            btBackground.AddDataBinding(
                control => control.TextAlign,
                this,
                control => control.TextAlign);
            btBackground.AddDataBinding(
                control => control.NormalForeColor,
                this,
                control => control.NormalForeColor);
            btBackground.AddDataBinding(
                control => control.DownForeColor,
                this,
                control => control.DownForeColor);
            btBackground.AddDataBinding(
                control => control.HoverForeColor,
                this,
                control => control.HoverForeColor);
            btBackground.AddDataBinding(
                control => control.NormalBackColor,
                this,
                control => control.NormalBackColor);
            btBackground.AddDataBinding(
                control => control.DownBackColor,
                this,
                control => control.DownBackColor);
            btBackground.AddDataBinding(
                control => control.HoverBackColor,
                this,
                control => control.HoverBackColor);
            btBackground.AddDataBinding(
                control => control.DisableBackColor,
                this,
                control => control.DisableBackColor);
            btBackground.AddDataBinding(
                control => control.NormalBorderColor,
                this,
                control => control.NormalBorderColor);
            btBackground.AddDataBinding(
                control => control.DownBorderColor,
                this,
                control => control.DownBorderColor);
            btBackground.AddDataBinding(
                control => control.HoverBorderColor,
                this,
                control => control.HoverBorderColor);
            btBackground.AddDataBinding(
                control => control.DisableBorderColor,
                this,
                control => control.DisableBorderColor);
            btBackground.AddDataBinding(
                control => control.CornerRadius,
                this,
                control => control.CornerRadius);
            btBackground.AddDataBinding(
                control => control.BorderSides,
                this,
                control => control.BorderSides);
            btBackground.AddDataBinding(
                control => control.BorderColor,
                this,
                control => control.BorderColor);
            btBackground.AddDataBinding(
                control => control.NormalImage,
                this,
                control => control.NormalImage,
                true);
            btBackground.AddDataBinding(
                control => control.DownImage,
                this,
                control => control.DownImage,
                true);
            btBackground.AddDataBinding(
                control => control.HoverImage,
                this,
                control => control.HoverImage,
                true);
            btBackground.AddDataBinding(
                control => control.DisableImage,
                this,
                control => control.DisableImage,
                true);
            btBackground.AddDataBinding(
                control => control.Font,
                this,
                control => control.Font,
                true);
            // DataSourceUpdateMode.Never keeps the shortened display text from being written back
            // into this control's Text.
            var btBackgroundBindingText = btBackground.AddDataBinding(
                control => control.Text,
                this,
                control => control.Text,
                true,
                DataSourceUpdateMode.Never);
            // Runs whenever text is pushed to the button. It queues the full text as the tooltip
            // through BeginInvoke and replaces the displayed value with an ellipsis version that
            // fits beside the image and the arrow.
            btBackgroundBindingText.Format +=
                (sender, args) =>
                {
                    float scaleX, scaleY;

                    btBackground.RefreshDpi(out scaleX, out scaleY);

                    var text = Convert.ToString(args.Value);
                    BeginInvoke(new Action<string>(arg => { _toolTip.SetToolTip(btBackground, arg); }), text);
                    // The space left for text is the button width minus the image, the arrow and a
                    // margin, with 4 * scaleX padding each. Example with scaleX 1, width 100, image
                    // 16 and arrow 10: 100 - 20 - 14 - 4 = 62 px.
                    args.Value = text.GetEllipsisText(
                        btBackground.Font, 
                        btBackground.ClientSize.Width 
                        - (NormalImage == null ? 0 : NormalImage.Width + 4 * scaleX) 
                        - (ArrowImage == null ? 0 : ArrowImage.Width + 4 * scaleX)
                        - 4 * scaleX);
                };
            // Reads the text through Format again, so the ellipsis follows the new width.
            btBackground.SizeChanged += (sender, args) => { btBackgroundBindingText.ReadValue(); };

            // Draws the arrow at the right edge, centred vertically, with a right margin equal to
            // the vertical gap. For example, a 100x26 button with a 10x6 arrow at scale 1 gives a
            // gap of (26-6)/2 = 10, so the arrow spans x 80 to 90 and y 10 to 16.
            btBackground.Paint += (sender, args) =>
            {
                // Nothing is drawn unless the sender is a Button.
                var button = sender as Button;
                if (button != null)
                {
                    var rect = button.ClientRectangle;
                    float scaleX, scaleY;
                    
                    if (ArrowImage != null)
                    {
                        button.RefreshDpi(out scaleX, out scaleY);
                        if (DroppedDown)
                        {
                            
                            // The three points mark the destination's upper-left, upper-right and
                            // lower-left corners. Putting the upper corners at the bottom (y 16 in
                            // the example) and the lower-left at the top (y 10) draws the arrow
                            // flipped vertically while the list is open.
                            args.Graphics.DrawImage(ArrowImage,
                                new[]
                                    {
                                        new PointF(
                                            rect.Right - ArrowImage.Width * scaleX - (rect.Height - ArrowImage.Height * scaleY) * .5f,
                                            (rect.Height + ArrowImage.Height * scaleY) * .5f),
                                        new PointF(
                                            rect.Right - (rect.Height - ArrowImage.Height * scaleY) * .5f,
                                            (rect.Height + ArrowImage.Height * scaleY) * .5f),
                                        new PointF(
                                            rect.Right - ArrowImage.Width * scaleX - (rect.Height - ArrowImage.Height * scaleY) * .5f,
                                            (rect.Height - ArrowImage.Height * scaleY) * .5f)
                                    }
                                );
                        }
                        else
                        {
                            args.Graphics.DrawImage(ArrowImage, new RectangleF(
                                rect.Right - ArrowImage.Width * scaleX - (rect.Height - ArrowImage.Height * scaleY) * .5f,
                                (rect.Height - ArrowImage.Height * scaleY) * .5f,
                                ArrowImage.Width * scaleX,
                                ArrowImage.Height * scaleY));
                        }
                    }
                }
            };

            

            // The bounds use the button's width before it is docked. The anchors keep the distance
            // to the right edge fixed from then on: the right edge sits at width - 20, so a 20 px
            // gap remains on the right.
            var it_edit = new WImageTextBox
            {
                Bounds =
                    new Rectangle(7, 6, btBackground.Width - 27, 16),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                         | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.None,
                ForeColor = NormalForeColor,
                BackColor = NormalBackColor,

                Font = this.Font,
            };

            // One-way binding whose Format maps DropDown to true and any other style to false.
            it_edit.AddDataBinding(
                   control => control.Visible,
                   this,
                   control => control.DropDownStyle,
                   false,
                   DataSourceUpdateMode.Never).Format +=
                   (s, fr) =>
                   {
                       fr.Value = (ComboBoxStyle)fr.Value == ComboBoxStyle.DropDown ? true : false;
                   };

            // Not marked Never, so text typed into the box can flow back into this control's Text
            // and from there to the button.
            it_edit.AddDataBinding(
                control => control.Text,
                this,
                control => control.Text,
                true);

            // Format reduces the nine ContentAlignment values to their horizontal part, and Parse
            // maps back to the middle row. So TopRight shows as Right and comes back as
            // MiddleRight, and the vertical part is lost on a round trip.
            var textAlignBinding = it_edit.AddDataBinding(
                control => control.TextAlign,
                this,
                control => control.TextAlign,
                false);
            textAlignBinding.Format +=
                (sender, e) =>
                {
                    switch ((ContentAlignment)e.Value)
                    {
                        case ContentAlignment.TopLeft:
                        case ContentAlignment.MiddleLeft:
                        case ContentAlignment.BottomLeft:
                            e.Value = HorizontalAlignment.Left;
                            break;
                        case ContentAlignment.TopCenter:
                        case ContentAlignment.MiddleCenter:
                        case ContentAlignment.BottomCenter:
                            e.Value = HorizontalAlignment.Center;
                            break;
                        case ContentAlignment.TopRight:
                        case ContentAlignment.MiddleRight:
                        case ContentAlignment.BottomRight:
                            e.Value = HorizontalAlignment.Right;
                            break;
                    }
                };
            textAlignBinding.Parse +=
                (sender, e) =>
                {
                    switch ((HorizontalAlignment)e.Value)
                    {
                        case HorizontalAlignment.Left:
                            e.Value = ContentAlignment.MiddleLeft;
                            break;
                        case HorizontalAlignment.Right:
                            e.Value = ContentAlignment.MiddleRight;
                            break;
                        case HorizontalAlignment.Center:
                            e.Value = ContentAlignment.MiddleCenter;
                            break;
                    }
                };

            // Placed inside the button so it sits on top of the button's face.
            btBackground.Controls.Add(it_edit);

            // Adding the button to this control triggers the ControlAdded handler that forwards
            // its mouse events.
            Controls.AddRange(new Control[] { btBackground });

            // Acts as a toggle. If the popup is open, the press closes the popup stored in Tag;
            // otherwise a new list box and popup are built from scratch.
            btBackground.MouseDown += (o, eventArgs) =>
            {
                if (DroppedDown)
                {
                    var dropDw = ((Control)o).Tag as ToolStripDropDown;
                    if (dropDw != null)
                        dropDw.Close();
                }
                else
                {
                    float scaleX, scaleY;
                    (o as Control).RefreshDpi(out scaleX, out scaleY);
                    // The list takes the drop-down styling current at this moment and the item
                    // height scaled for DPI.
                    var listBox = new WImageListBoxComboBox
                    {
                        Dock = DockStyle.Fill,
                        ItemHeight = Convert.ToInt32(ItemHeight * scaleY),
                        TextAlign = TextAlignDropDown,
                        NormalForeColor = NormalForeColorDropDown,
                        DownForeColor = DownForeColorDropDown,
                        HoverForeColor = HoverForeColorDropDown,
                        NormalBackColor = NormalBackColorDropDown,
                        DownBackColor = DownBackColorDropDown,
                        HoverBackColor = HoverBackColorDropDown,
                        NormalBorderColor = NormalBorderColorDropDown,
                        DownBorderColor = DownBorderColorDropDown,
                        HoverBorderColor = HoverBorderColorDropDown,
                        CornerRadius = CornerRadiusDropDown,
                        Font = this.Font
                    };
                    // A snapshot of Items: changes made to Items while the popup is open do not
                    // reach this list.
                    listBox.Items.AddRange(Items.Cast<object>().ToArray());

                    // Width is the larger of the button width minus 2 and the widest measured text
                    // plus 8, plus 20 when rows overflow. Height is the visible row count times
                    // the row height. For example, 10 items with MaxDropDownItems 8, row height 18
                    // and widest text 70.3 give max(98, 71+8+20) = 99 by 8*18 = 144. An empty list
                    // gets height 0.
                    using (var graphics = listBox.CreateGraphics())
                        listBox.Size =
                            new Size(
                                (int)Math.Max(
                                    btBackground.Width - 2,
                                    (from object item in listBox.Items
                                     select Convert.ToString(item) into s
                                     select Math.Ceiling(graphics.MeasureString(s, listBox.Font).Width)
                                     ).DefaultIfEmpty(0).Max() + 8 + (listBox.Items.Count > MaxDropDownItems ? 20 : 0)),
                                Math.Min(listBox.Items.Count, MaxDropDownItems) * listBox.ItemHeight);

                    // The 1 px padding leaves a frame around the list, and the frame shows the
                    // host's back colour.
                    var dropDown = new WPopup(listBox)
                    {
                        Padding = new Padding(1),

                        ShowingAnimation = PopupAnimations.TopToBottom | PopupAnimations.Slide,
                        HidingAnimation = PopupAnimations.BottomToTop | PopupAnimations.Slide
                    };

                    dropDown.Host.BackColor = NormalBackColorDropDown;

                    // With no index, selection falls back to the item itself, or to Text when
                    // SelectedItem is null.
                    if (SelectedIndex != -1)
                    {
                        if (listBox.Items.Count >= SelectedIndex)
                            listBox.SelectedIndex = SelectedIndex;
                    }
                    else
                        listBox.SelectedItem = (object)SelectedItem ?? Text;

                    // Subscribed after the preselection above, so setting the list's initial
                    // selection does not write back into SelectedItem or raise its events.
                    listBox.SelectedIndexChanged += (sender, args) => { SelectedItem = (TItem)((WImageListBox)sender).SelectedItem; };
                    listBox.Click += (sender, args) =>
                    {
                        if (!CloseOnDoubleClick)
                            dropDown.Close();
                    };
                    listBox.DoubleClick += (sender, args) =>
                    {
                        if (CloseOnDoubleClick)
                            dropDown.Close();
                    };

                    // Storing the popup in the button's Tag lets the next press on the button find
                    // and close it.
                    dropDown.Opened += (sender, args) =>
                    {
                        DroppedDown = true;
                        ((Control)o).Tag = sender;
                    };

                    dropDown.Closed += (sender, args) =>
                    {
                        DroppedDown = false;
                        ((Control)o).Tag = null;
                    };

                    // Cancels closing when the click or focus change happened over the button.
                    // Otherwise the popup would close first and the same press would see
                    // DroppedDown false and open it again; instead the MouseDown handler closes
                    // it.
                    dropDown.Closing += (sender, args) =>
                    {
                        args.Cancel = (args.CloseReason == ToolStripDropDownCloseReason.AppFocusChange ||
                                       args.CloseReason == ToolStripDropDownCloseReason.AppClicked ||
                                       args.CloseReason == ToolStripDropDownCloseReason.ItemClicked) &&
                                      btBackground.Parent.RectangleToScreen(btBackground.Bounds).Contains(
                                          Control.MousePosition);
                    };

                    // With the button docked to fill, Left is 0 and Bottom is its height, so the
                    // popup opens directly below it.
                    dropDown.Show(btBackground, btBackground.Left, btBackground.Bottom);

                }
            };

            ResumeLayout();
            base.OnCreateControl();
        }

        /// <summary>
        /// Before the button exists, this falls back to the base calculation.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            return btBackground == null ? base.GetPreferredSize(proposedSize) : btBackground.GetPreferredSize(proposedSize);
        }
        #endregion

        #region EventNotify
        //INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Turns the property lambda into a name through the ExtractPropertyName extension, so each
        /// setter passes its property without a string literal.
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(propertyExpression.ExtractPropertyName());
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from turning it null
            // between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
