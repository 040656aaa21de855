/*
 * Holds the dark theme's fixed colours and builds flat buttons and labels in them, so every form
 * gets the same look from one place. Controls come back unparented with AutoSize off, so the
 * caller sets their position and width; only the button's height is fixed here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// The dark theme's colours and the factories for its buttons and labels.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Background is also the text colour on accent buttons, and Raised is the fill of ordinary
        /// ones (see Button).
        /// </summary>
        public static readonly Color Background = Color.FromArgb(16, 20, 27);
        public static readonly Color Surface = Color.FromArgb(25, 30, 39);
        public static readonly Color Raised = Color.FromArgb(39, 46, 58);
        public static readonly Color Border = Color.FromArgb(62, 71, 86);
        public static readonly Color Text = Color.FromArgb(226, 231, 238);
        public static readonly Color Muted = Color.FromArgb(142, 152, 167);
        public static readonly Color Accent = Color.FromArgb(84, 214, 196);
        public static readonly Color Warning = Color.FromArgb(246, 160, 84);

        /// <summary>
        /// A flat button. The click action is attached only when given; the dialog result is
        /// left to the caller.
        /// </summary>
        public static Button Button(string text, Action click, bool accent = false)
        {
            // UseMnemonic is off, so an ampersand in the text is shown as is and does not mark an
            // access key.
            var button = new Button
            {
                Text = text,
                AutoSize = false,
                Height = 31,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                UseMnemonic = false,
                BackColor = accent ? Accent : Raised,
                ForeColor = accent ? Background : Text,
            };
            button.FlatAppearance.BorderColor = Border;
            if (click != null)
                button.Click += (s, e) => click();
            return button;
        }

        public static Label Label(string text, Color? color = null)
        {
            // A null color falls back to Text. The transparent back colour lets whatever the
            // parent is painted with show through behind the text.
            return new Label
            {
                Text = text,
                AutoSize = false,
                ForeColor = color ?? Text,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
            };
        }
    }
}
