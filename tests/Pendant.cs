/*
 * Provides the test harness: a Pendant hosts a production view in a form and resets the virtual
 * controller from XML settings files in a temporary folder, which it points to through environment
 * variables. Tests find controls by text through a depth-first walk of the control tree, press
 * buttons, and read or answer the topmost dialog. Site stands in for the pendant's launch
 * services, recording each launch and returning a set answer. Parallel test runs are disabled for
 * the assembly because the environment variables and the open-forms list are shared by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Taf;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Data;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	/// <summary>The pendant's site: records the launches and answers them as told.</summary>
	internal class Site : ITafSite, ITpsViewLaunchServices
	{
		/// <summary>
		/// Each launch adds one entry: the DLL name for a control, or the view, task, module and
		/// row for a view.
		/// </summary>
		public readonly List<string> Launches = new List<string>();
		public bool ViewAnswer = true, ControlAnswer = true;

		public bool LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context)
		{
			context = null;
			Launches.Add(info.Dll);
			return ControlAnswer;
		}

		public bool LaunchView(FpStandardView view, object initData, bool unused, out object viewObject)
		{
			// The cast throws InvalidCastException if the init data is of any other type.
			RapidEditorInitData data = (RapidEditorInitData)initData;
			viewObject = null;
			Launches.Add(view + " " + data.Task + " " + data.Module + " " + data.Row);
			return ViewAnswer;
		}
	}

	/// <summary>The view in a pendant window, installed and activated as the pendant does, on a controller reset from its settings.</summary>
	internal sealed class Pendant : IDisposable
	{
		public static readonly string Home = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HOME");
		/// <summary>
		/// Each Pendant gets its own folder, named by a new GUID, so the settings files and written
		/// programs of one test do not overwrite another's.
		/// </summary>
		public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		public readonly Site Site = new Site();
		public readonly TpsViewProductionWnd View;
		private readonly Form _window = new Form();

		/// <param name="program">Loaded into T_ROB1 before the view opens.</param>
		public Pendant(string mode = "MANUAL_REDUCED", string program = null, string settings = "", string level = "IDENTICAL")
		{
			// The settings are written and their environment variables set before
			// VirtualController.Reset, and the view is created only after that, with the program
			// already loaded.
			Environment.SetEnvironmentVariable("CONTROLLER_SETTINGS", Write("controller.xml",
				$"<Controller mode='{mode}' home='{Home}'><Task name='T_ROB1' type='NORMAL'/>{settings}</Controller>"));
			SetLevel(level);
			VirtualController.Reset();
			if (program != null) Load("T_ROB1", program);
			View = new TpsViewProductionWnd();
			_window.ClientSize = View.Size;
			_window.Controls.Add(View);
			_window.Show();
			((ITacSetup)View).Install(Site, null);
			((ITacActivation)View).Activate();
		}

		/// <summary>
		/// Single throws unless MainPanel has exactly one RapidTextBox among its direct children.
		/// </summary>
		public RapidTextBox Code => View.MainPanel.Controls.OfType<RapidTextBox>().Single();
		public string PPRow => Code.GetText(Code.ProgramPointerRow).Trim();
		public string MPRow => Code.GetText(Code.MotionPointerRow).Trim();
		public string Title => View.Text;

		/// <param name="program">A file in HOME, or a full path.</param>
		public static void Load(string task, string program)
		{
			// A .pgf name is loaded as a program that replaces the task's current one; any other
			// name is loaded as a module with LoadS4Program.
			using (Task t = new Task(new TaskInfo(task)))
				if (program.EndsWith(".pgf")) t.LoadProgram(Path.Combine(Home, program), LoadMode.REPLACE, true);
				else t.LoadS4Program(Path.Combine(Home, program));
		}

		public string Write(string name, string text)
		{
			// Writing the same name again overwrites the file, which lets SetLevel rewrite
			// pendant.xml in place.
			File.WriteAllText(Path.Combine(Folder, name), text);
			return Path.Combine(Folder, name);
		}

		public void SetLevel(string level) =>
			Environment.SetEnvironmentVariable("PENDANT_SETTINGS", Write("pendant.xml", $"<Settings><UASViewLevel level='{level}'/></Settings>"));

		/// <summary>The view's control (menu item, button, tab) with this text.</summary>
		public Control Item(string text) => All(View).First(c => c.Text == text);

		/// <summary>
		/// Item throws if no control has the text, and the cast throws unless the control is a
		/// Button.
		/// </summary>
		public void Press(string text) => ((System.Windows.Forms.Button)Item(text)).PerformClick();

		/// <summary>The dialog open on top, or null.</summary>
		public Form Dialog => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != _window && f.Visible);

		/// <summary>
		/// Texts are joined with "|" in depth-first order, so Contains checks match against labels
		/// and button captions together.
		/// </summary>
		public string DialogText => string.Join("|", All(Dialog).Select(c => c.Text));

		public void Answer(string button) => ((System.Windows.Forms.Button)All(Dialog).First(c => c.Text == button)).PerformClick();

		/// <summary>Chooses the file in the file dialog (Load Program..., answered Yes when asked).</summary>
		public void LoadThroughMenu(string file)
		{
			Press("Load Program...");
			// Answers Yes only when some control in the dialog has text containing "Yes".
			if (DialogText.Contains("Yes")) Answer("Yes");
			LoadThroughMenuDialog(file);
		}

		public void LoadThroughMenuDialog(string file)
		{
			// The dialog must contain exactly one TextBox.
			All(Dialog).OfType<TextBox>().Single().Text = file;
			Answer("OK");
		}

		public static string Text(string key, params object[] args)
		{
			// The first line starting with key and "=" is used, and the text after the "=" is
			// formatted with args; for example, "K=Row {0}" with args 5 gives "Row 5".
			using (StreamReader reader = new StreamReader(typeof(TpsViewProductionWnd).Assembly.GetManifestResourceStream("Texts.txt")))
				return string.Format(reader.ReadToEnd().Split('\n').First(l => l.StartsWith(key + "=")).Substring(key.Length + 1), args);
		}

		/// <summary>
		/// Yields every descendant in pre-order, each control followed by its own subtree; the
		/// control passed in is not included.
		/// </summary>
		public static IEnumerable<Control> All(Control control) =>
			control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

		public void Dispose()
		{
			((ITacActivation)View).Deactivate();
			((ITacSetup)View).Uninstall();
			View.Dispose();
			// The form list is copied first because disposing forms removes them from
			// Application.OpenForms while it is being enumerated.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
		}
	}
}
