using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace RalriFen.Launcher {
	internal static class Theme {
		public static readonly Color Background = Color.FromArgb(25, 28, 29);
		public static readonly Color Surface = Color.FromArgb(34, 38, 39);
		public static readonly Color Raised = Color.FromArgb(46, 50, 50);
		public static readonly Color Border = Color.FromArgb(67, 72, 70);
		public static readonly Color Gold = Color.FromArgb(232, 188, 63);
		public static readonly Color Text = Color.FromArgb(232, 234, 226);
		public static readonly Color Muted = Color.FromArgb(168, 175, 169);
		public static readonly Color Green = Color.FromArgb(127, 199, 149);

		public static PictureBox Logo(int size) {
			using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("DALSAVO.Logo"))
			using (var image = Image.FromStream(stream))
				return new PictureBox { Image = new Bitmap(image), Size = new Size(size, size), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
		}

		public static Icon WindowIcon() {
			using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("DALSAVO.Icon")) {
				return new Icon(stream, 48, 48);
			}
		}

		public static Button Button(string text, System.EventHandler action, bool primary = false) {
			Button button = new Button {
				Text = text,
				AutoSize = true,
				Height = 36,
				MinimumSize = new Size(104, 36),
				Padding = new Padding(12, 0, 12, 0),
				Margin = new Padding(0, 0, 9, 0),
				FlatStyle = FlatStyle.Flat,
				BackColor = primary ? Gold : Raised,
				ForeColor = primary ? Background : Text,
				Cursor = Cursors.Hand,
				UseVisualStyleBackColor = false
			};
			button.FlatAppearance.BorderColor = primary ? Gold : Border;
			button.Click += action;
			return button;
		}

		public static Label Label(string text, float size, Color color) {
			return new Label {
				Text = text,
				ForeColor = color,
				BackColor = Color.Transparent,
				Font = new System.Drawing.Font("Segoe UI", size),
				AutoSize = true,
				Margin = new Padding(0)
			};
		}

		public static void Combo(ComboBox combo) {
			combo.DrawMode = DrawMode.OwnerDrawFixed;
			combo.BackColor = Raised;
			combo.ForeColor = Text;
			combo.FlatStyle = FlatStyle.Flat;
			combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
				if (e.Index < 0)
					return;
				using (var back = new SolidBrush(Raised))
					e.Graphics.FillRectangle(back, e.Bounds);
				TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font, e.Bounds, Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
				e.DrawFocusRectangle();
			};
		}
	}
}
