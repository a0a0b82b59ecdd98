using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq.Expressions;
using System.Windows.Forms;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Helpers for controls: data bindings named by lambdas and fitting the font to the text.
    /// </summary>
    public static class ControlExtension
    {
        /// <summary>
        /// Binds the control property to the source property and returns the binding, so callers
        /// can attach Format and Parse. When the source raises PropertyChanged for the bound
        /// property, the binding reads the value again and the control is repainted: Mono's
        /// bindings only follow XxxChanged events.
        /// </summary>
        public static Binding AddDataBinding<TControl, TControlProperty, TSource, TSourceProperty>(this TControl control,
            Expression<Func<TControl, TControlProperty>> controlProperty, TSource dataSource,
            Expression<Func<TSource, TSourceProperty>> dataMember, bool formattingEnabled = false,
            DataSourceUpdateMode updateMode = DataSourceUpdateMode.OnValidation)
            where TControl : Control
        {
            string member = dataMember.ExtractPropertyName();
            Binding binding = control.DataBindings.Add(controlProperty.ExtractPropertyName(), dataSource, member, formattingEnabled, updateMode);
            INotifyPropertyChanged notify = dataSource as INotifyPropertyChanged;
            if (notify != null)
            {
                notify.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == member && binding.IsBinding)
                    {
                        binding.ReadValue();
                        control.Invalidate();
                    }
                };
            }
            return binding;
        }

        /// <summary>
        /// Sets the largest font, from <paramref name="start"/> px (at 96 DPI) down, in which the
        /// control's Text fits its client width less <paramref name="reservedWidth"/> and its
        /// client height. The family and style of the current font are kept.
        /// </summary>
        public static void AdjustFont(this Control control, int start, int reservedWidth)
        {
            Font current = control.Font;
            Size room = new Size(control.ClientSize.Width - reservedWidth, control.ClientSize.Height);
            for (int size = start; size >= 1; size--)
            {
                Font font = new Font(current.FontFamily, size * 72f / 96f, current.Style, GraphicsUnit.Point);
                Size text = TextRenderer.MeasureText(control.Text, font);
                if (size == 1 || (text.Width <= room.Width && text.Height <= room.Height))
                {
                    if (font.Size == current.Size && font.Unit == current.Unit)
                    {
                        font.Dispose();
                    }
                    else
                    {
                        control.Font = font;
                    }
                    return;
                }
                font.Dispose();
            }
        }
    }
}
