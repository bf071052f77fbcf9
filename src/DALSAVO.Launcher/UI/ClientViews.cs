using System.Drawing;
using System.Windows.Forms;

namespace RalriFen.Launcher {
	internal static class ClientViews {
		public static void Style(Form form, string title, Size size) {
			form.Text = "DALSAVO · " + title;
			form.Icon = Theme.WindowIcon();
			form.Size = size;
			form.MinimumSize = size;
			form.Font = new Font("Segoe UI", 9F);
			form.BackColor = Theme.Background;
			form.ForeColor = Theme.Text;
			form.StartPosition = FormStartPosition.CenterParent;
			form.MinimizeBox = false;
		}

		public static TableLayoutPanel Layout(Form form, string heading, string subheading) {
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(24) };
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
			var header = new Panel { Dock = DockStyle.Fill };
			header.Controls.Add(Theme.Label(heading, 18, Theme.Gold));
			var subtitle = Theme.Label(subheading, 9, Theme.Muted);
			subtitle.Top = 34;
			header.Controls.Add(subtitle);
			layout.Controls.Add(header, 0, 0);
			form.Controls.Add(layout);
			return layout;
		}

		public static FlowLayoutPanel Actions() {
			return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
		}

		public static TextBox Field(int maxLength, bool password) {
			return new TextBox { MaxLength = maxLength, UseSystemPasswordChar = password, Dock = DockStyle.Fill, BackColor = Theme.Raised, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
		}

		public static DataGridView Grid(params string[] columns) {
			var grid = new DataGridView {
				Dock = DockStyle.Fill,
				BackgroundColor = Theme.Surface,
				BorderStyle = BorderStyle.None,
				GridColor = Theme.Border,
				EnableHeadersVisualStyles = false,
				ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
				ColumnHeadersHeight = 32,
				AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
				RowHeadersVisible = false,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				AllowUserToResizeRows = false,
				ReadOnly = true,
				MultiSelect = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect
			};
			grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Raised, ForeColor = Theme.Muted, SelectionBackColor = Theme.Raised, SelectionForeColor = Theme.Muted, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
			grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = Theme.Surface, ForeColor = Theme.Text, SelectionBackColor = Color.FromArgb(92, 80, 40), SelectionForeColor = Theme.Text, Font = new Font("Segoe UI", 9F) };
			grid.RowTemplate.Height = 30;
			foreach (var column in columns)
				grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column, HeaderText = column.ToUpperInvariant(), SortMode = DataGridViewColumnSortMode.NotSortable });
			return grid;
		}
	}
}
