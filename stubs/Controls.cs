// Stand-in for the pendant's controls (Tps.Controls), built on System.Windows.Forms: the RAPID text box,
// the task tool bar, and the ModPos and progress dialogs.
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Controls
{
	public enum UASViewLevelTypes { IDENTICAL, HIDDEN }

	public interface IRapidTextBoxSettings
	{
		int BufferSize { get; set; }
		string NoTextMessage { get; set; }
	}

	public class RapidTextBoxSettings : IRapidTextBoxSettings
	{
		public static IRapidTextBoxSettings DefaultSettings => new RapidTextBoxSettings { BufferSize = 50, NoTextMessage = string.Empty };
		public int BufferSize { get; set; }
		public string NoTextMessage { get; set; }
	}

	/// <summary>Shows a buffer of a module's rows from <see cref="TopMostRow"/>, the program and motion pointer rows, and a selection.</summary>
	public class RapidTextBox : Control
	{
		public enum WaterMarksFlags { None }

		private const int PointerMargin = 40;
		private readonly IRapidTextBoxSettings _settings;
		private string[] _buffer = new string[0];
		private int[] _selection;

		public RapidTextBox(IRapidTextBoxSettings settings, Size size)
		{
			_settings = settings;
			Size = size;
			BackColor = Color.White;
			Font = new Font(FontFamily.GenericMonospace, 18f);
		}

		public WaterMarksFlags WaterMarkFlag { get; set; }
		public int BufferSize => _settings.BufferSize;
		public int BufferStartRow { get; private set; } = -1;
		public int TopMostRow { get; private set; } = 1;
		public int NoOfEditorRows => Math.Max(1, Height / Font.Height);
		public int ProgramPointerRow { get; private set; } = -1;
		public int MotionPointerRow { get; private set; } = -1;

		public void ZoomOut() => Font = new Font(Font.FontFamily, Font.Size - 2f);

		/// <summary>Buffers the rows of <paramref name="text"/> from <paramref name="startRow"/>; no text leaves the box empty.</summary>
		public void SetText(string text, int startRow, int rowCount, bool unused)
		{
			_buffer = text.Length == 0 ? new string[0] : text.Split('\n');
			BufferStartRow = _buffer.Length == 0 ? -1 : startRow;
			Invalidate();
		}

		/// <returns>The row's text, empty outside the buffer.</returns>
		public string GetText(int row) => InBuffer(row) ? _buffer[row - BufferStartRow] : string.Empty;

		public void GoTo(int row, int column)
		{
			TopMostRow = row;
			Invalidate();
		}

		/// <param name="row">-1 hides the pointer.</param>
		public void SetProgramPointer(int row)
		{
			ProgramPointerRow = row;
			Invalidate();
		}

		/// <param name="row">-1 hides the pointer.</param>
		public void SetMotionPointer(int row)
		{
			MotionPointerRow = row;
			Invalidate();
		}

		public void ClearSelection()
		{
			_selection = null;
			Invalidate();
		}

		/// <returns>False when the range is not in the buffer.</returns>
		public bool SelectTextRange(int startRow, int startColumn, int endRow, int endColumn)
		{
			if (!InBuffer(startRow) || !InBuffer(endRow)) return false;
			_selection = new[] { startRow, startColumn, endRow, endColumn };
			Invalidate();
			return true;
		}

		private bool InBuffer(int row) => BufferStartRow != -1 && row >= BufferStartRow && row < BufferStartRow + _buffer.Length;

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			int h = Font.Height;
			StringFormat format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };
			if (BufferStartRow == -1) g.DrawString(_settings.NoTextMessage, Font, Brushes.Gray, PointerMargin, h);
			else for (int i = 0; i < NoOfEditorRows; i++)
			{
				int row = TopMostRow + i, y = i * h;
				string text = GetText(row);
				if (_selection != null && row >= _selection[0] && row <= _selection[2])
				{
					float x0 = row == _selection[0] ? g.MeasureString(text.Substring(0, Math.Min(_selection[1], text.Length)), Font, PointF.Empty, format).Width : 0;
					float x1 = row == _selection[2] ? g.MeasureString(text.Substring(0, Math.Min(_selection[3], text.Length)), Font, PointF.Empty, format).Width : Width;
					g.FillRectangle(Brushes.LightSkyBlue, PointerMargin + x0, y, x1 - x0, h);
				}
				if (row == ProgramPointerRow) g.FillPolygon(Brushes.OrangeRed, new[] { new Point(4, y + 3), new Point(20, y + h / 2), new Point(4, y + h - 3) });
				if (row == MotionPointerRow) g.FillEllipse(Brushes.RoyalBlue, 22, y + 3, h - 6, h - 6);
				g.DrawString(text, Font, Brushes.Black, PointerMargin, y, format);
			}
			base.OnPaint(e);
		}
	}

	public class TpsCtrlToolBarButton : System.Windows.Forms.Button
	{
		private Image _descriptionImage;
		private bool _pushed;

		public Image DescriptionImage
		{
			get => _descriptionImage;
			set { _descriptionImage = value; Image = value; ImageAlign = ContentAlignment.MiddleRight; }
		}

		public bool Pushed
		{
			get => _pushed;
			set { _pushed = value; FlatStyle = value ? FlatStyle.Flat : FlatStyle.Standard; }
		}
	}

	/// <summary>Task tabs in a column; pressing one selects it and raises <see cref="ItemSelected"/> with it as sender.</summary>
	public class TpsCtrlToolBar : Panel
	{
		private TpsCtrlToolBarButton _selectedItem;

		public TpsCtrlToolBar() { Buttons = new ButtonCollection(this); }

		public ButtonCollection Buttons { get; }
		public event EventHandler ItemSelected;

		public TpsCtrlToolBarButton SelectedItem
		{
			get => _selectedItem;
			set
			{
				_selectedItem = value;
				foreach (TpsCtrlToolBarButton button in Buttons) button.Pushed = button == value;
			}
		}

		public class ButtonCollection : IEnumerable
		{
			private readonly TpsCtrlToolBar _bar;

			internal ButtonCollection(TpsCtrlToolBar bar) { _bar = bar; }

			public int Count => _bar.Controls.Count;
			public TpsCtrlToolBarButton this[int index] => (TpsCtrlToolBarButton)_bar.Controls[index];

			/// <returns>The button, or null when there is none under the key.</returns>
			public TpsCtrlToolBarButton this[string key] => (TpsCtrlToolBarButton)_bar.Controls[key];

			public void Add(string key, TpsCtrlToolBarButton button)
			{
				button.Name = key;
				button.Bounds = new Rectangle(0, Count * 50, _bar.Width, 48);
				button.Click += (s, e) =>
				{
					_bar.SelectedItem = button;
					_bar.ItemSelected?.Invoke(button, EventArgs.Empty);
				};
				_bar.Controls.Add(button);
			}

			/// <summary>Enumerates a copy, so that buttons can be disposed on the way.</summary>
			public IEnumerator GetEnumerator() => _bar.Controls.Cast<Control>().ToArray().GetEnumerator();
		}
	}

	/// <summary>The ModPos dialog: names the instruction whose position it would modify; modifying needs mastership.</summary>
	public class TpsCtrlModPos : IDisposable
	{
		private readonly TextPos _position;
		private string _scope;
		private Form _form;

		public TpsCtrlModPos(TextPos position) { _position = position; }

		public bool ShowCheckMark { get; set; }
		public event EventHandler Closed;

		public void ActiveRapidScope(TaskInfo task, ModuleInfo module, RoutineInfo routine) => _scope = task.Name + "/" + module.Name;

		/// <exception cref="GeneralException">Another client holds mastership.</exception>
		public void ShowMe(Control owner)
		{
			VirtualController.RequestMaster();
			VirtualController.ReleaseMaster();
			string instruction = VirtualController.Find(_position).Lines[_position.StartRow - 1].Trim();
			_form = Dialog.Show("Modify Position", new Label { Text = _scope + ", row " + _position.StartRow + ":\n" + instruction },
				new[] { "Close" }, pressed => Closed?.Invoke(this, EventArgs.Empty));
		}

		public void CloseDialog()
		{
			if (_form == null || _form.IsDisposed) return;
			_form.Close();
			Closed?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose() => _form?.Dispose();
	}

	public class TpsCtrlProgressDialog
	{
		private Form _form;

		public string Caption { get; set; }
		public string MessageText { get; set; }

		public void ShowMe(Control owner)
		{
			_form = Dialog.Show(Caption, new Label { Text = MessageText }, new string[0], null);
			_form.Refresh();
		}

		public void OperationFinished() => _form.Close();
		public void DisposeDialog() => _form.Dispose();
	}
}
