// Stand-in for the pendant's UI framework (Tps.Windows.Forms), built on System.Windows.Forms: the view's base
// control with its main panel and menu bar, menu items, buttons, and the pendant's non-blocking dialogs.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms
{
	public enum ContentAlignmentDRAVEVIO { MiddleCenter }

	/// <summary>A pendant view: the main panel (640x323) above its menu bar.</summary>
	public class GTPUMasterDialog : UserControl
	{
		private MainMenu _menu;

		public GTPUMasterDialog()
		{
			Size = new Size(640, 371);
			MainPanel = new Panel { Bounds = new Rectangle(0, 0, 640, 323) };
			Controls.Add(MainPanel);
		}

		public Panel MainPanel { get; }
		public Image Icon { get; set; }
		public bool IsEventEnabled { get; set; }

		public MainMenu Menu
		{
			get => _menu;
			set
			{
				if (_menu != null) Controls.Remove(_menu);
				_menu = value;
				_menu.Bounds = new Rectangle(0, 323, 640, 48);
				Controls.Add(_menu);
			}
		}
	}

	/// <summary>The menu bar: its items from the left, those docked to the right from the right.</summary>
	public class MainMenu : Panel
	{
		public MainMenu() { BackColor = Color.LightGray; }

		public ControlCollection MenuItems => Controls;

		protected override void OnLayout(LayoutEventArgs e)
		{
			int left = 0, right = Width;
			foreach (MenuItem item in Controls)
			{
				item.Size = new Size(Width / 5, Height);
				if (item.DockToRight) item.Left = right -= item.Width;
				else { item.Left = left; left += item.Width; }
			}
			base.OnLayout(e);
		}
	}

	public class MenuItem : System.Windows.Forms.Button
	{
		private bool _pressed;

		public bool DockToRight { get; set; }

		/// <summary>A toggle item flips <see cref="Pressed"/> on each click, before Click.</summary>
		public bool Toggle { get; set; }

		public bool Pressed
		{
			get => _pressed;
			set { _pressed = value; FlatStyle = value ? FlatStyle.Flat : FlatStyle.Standard; }
		}

		protected override void OnClick(EventArgs e)
		{
			if (Toggle) Pressed = !Pressed;
			base.OnClick(e);
		}
	}

	public class Button : System.Windows.Forms.Button
	{
		/// <summary>The pendant centres button texts, as WinForms does by default.</summary>
		public new ContentAlignmentDRAVEVIO TextAlign { get; set; }
	}

	public static class TpsFont
	{
		public static readonly Font Font10b = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold);
	}

	public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs e);

	public class MessageBoxEventArgs : EventArgs
	{
		public MessageBoxEventArgs(DialogResult result, string buttonText) { DialogResult = result; }
		public DialogResult DialogResult { get; }
	}

	public static class GTPUMessageBox
	{
		public static void Show(Control owner, MessageBoxEventHandler handler, string text) =>
			Show(owner, handler, text, string.Empty, MessageBoxIcon.None, MessageBoxButtons.OK);

		public static void Show(Control owner, MessageBoxEventHandler handler, string text, string caption, MessageBoxIcon icon, MessageBoxButtons buttons)
		{
			string[] results = buttons == MessageBoxButtons.YesNo ? new[] { "Yes", "No" } : new[] { "OK" };
			Dialog.Show(caption, new Label { Text = text }, results, pressed =>
				handler?.Invoke(owner, new MessageBoxEventArgs((DialogResult)Enum.Parse(typeof(DialogResult), pressed), pressed)));
		}
	}

	/// <summary>Lists the files of <see cref="InitialDirectory"/> that the filter takes; the name can be typed too.
	/// It covers its owner view: the view is deactivated while it is open and activated again after the Closed handlers.</summary>
	public class GTPUOpenFileDialog : IDisposable
	{
		public bool AddExtension { get; set; }
		public string DefaultExt { get; set; }
		public string Filter { get; set; }
		public int FilterIndex { get; set; }
		public string InitialDirectory { get; set; }
		public string FileName { get; private set; } = string.Empty;
		public DialogResult DialogResult { get; private set; } = DialogResult.Cancel;
		public event EventHandler Closed;

		public void ShowMe(Control owner)
		{
			string[] patterns = Filter.Split('|')[Math.Max(FilterIndex, 1) * 2 - 1].Split(';');
			ListBox files = new ListBox { Dock = DockStyle.Fill };
			TextBox name = new TextBox { Dock = DockStyle.Bottom };
			files.Items.AddRange(patterns.SelectMany(p => Directory.GetFiles(InitialDirectory, p)).Select(Path.GetFileName).OrderBy(f => f).ToArray());
			files.SelectedIndexChanged += (s, e) => name.Text = (string)files.SelectedItem;
			Panel body = new Panel();
			body.Controls.AddRange(new Control[] { files, name });
			ITacActivation view = owner as ITacActivation;
			view?.Deactivate();
			Dialog.Show(Path.GetFullPath(InitialDirectory), body, new[] { "OK", "Cancel" }, pressed =>
			{
				if (pressed == "OK" && name.Text.Length > 0)
				{
					DialogResult = DialogResult.OK;
					FileName = InitialDirectory.TrimEnd('/') + "/" + name.Text;
				}
				Closed?.Invoke(this, EventArgs.Empty);
				view?.Activate();
			});
		}

		public void Dispose() { }
	}

	internal static class Dialog
	{
		/// <summary>Shows a pendant dialog without blocking: its body above a row of buttons. A press closes it, then reports the button's text.</summary>
		internal static Form Show(string caption, Control body, string[] buttons, Action<string> pressed)
		{
			Form form = new Form { Text = caption, ClientSize = new Size(480, 220), ControlBox = false, StartPosition = FormStartPosition.CenterScreen };
			body.Bounds = new Rectangle(10, 10, 460, 150);
			form.Controls.Add(body);
			for (int i = 0; i < buttons.Length; i++)
			{
				string text = buttons[i];
				System.Windows.Forms.Button button = new System.Windows.Forms.Button { Text = text, Bounds = new Rectangle(370 - 110 * (buttons.Length - 1 - i), 170, 100, 40) };
				button.Click += (s, e) => { form.Close(); pressed(text); };
				form.Controls.Add(button);
			}
			form.Show();
			return form;
		}
	}
}
