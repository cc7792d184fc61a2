// Stand-in for the teach pendant, the host program: it loads the view that a TacStartPanelInfo attribute of the
// dll names (TpsViewProductionWnd.dll, or the dll given as argument) into a 640-wide window, installs and activates
// it; on closing it deactivates, uninstalls and disposes it. A launch request from the view is written as one line
// to standard output and answered true. Lines on standard input act as the robot:
// start|stop|step <task>, mode AUTO|AUTO_TEST|MANUAL_REDUCED, state MotorsOn|MotorsOff|UpdatingPanel, mastership on|off.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Tps.Taf;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Data;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace DRAVEVIO.Robotics.PendantHost
{
	internal class Site : ITafSite, ITpsViewLaunchServices
	{
		public bool LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context)
		{
			context = new TacContainerContext();
			Console.WriteLine("launch " + info.Dll + " " + info.Type + Describe(info.InitData));
			return true;
		}

		public bool LaunchView(FpStandardView view, object initData, bool unused, out object viewObject)
		{
			viewObject = null;
			Console.WriteLine("launch " + view + Describe(initData));
			return true;
		}

		private static string Describe(object initData) =>
			initData is RapidEditorInitData data ? " task " + data.Task + " module " + data.Module + " row " + data.Row : string.Empty;
	}

	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args.Length > 0 ? args[0] : "TpsViewProductionWnd.dll"));
			TacStartPanelInfoAttribute info = dll.GetTypes().SelectMany(t => t.GetCustomAttributes(typeof(TacStartPanelInfoAttribute), false))
				.Cast<TacStartPanelInfoAttribute>().First();
			Control view = (Control)dll.CreateInstance(info.Type);
			Form window = new Form { ClientSize = view.Size, Text = view.Text, FormBorderStyle = FormBorderStyle.FixedSingle };
			view.TextChanged += (s, e) => window.Text = view.Text;
			window.Controls.Add(view);
			window.Shown += (s, e) =>
			{
				((ITacSetup)view).Install(new Site(), null);
				((ITacActivation)view).Activate();
				new Thread(() => Robot(window)) { IsBackground = true }.Start();
			};
			window.FormClosing += (s, e) =>
			{
				((ITacActivation)view).Deactivate();
				((ITacSetup)view).Uninstall();
				view.Dispose();
			};
			Application.Run(window);
		}

		private static void Robot(Form window)
		{
			for (string line; (line = Console.ReadLine()) != null;)
			{
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length != 2) continue;
				try
				{
					window.Invoke((MethodInvoker)(() =>
					{
						switch (words[0])
						{
							case "start": VirtualController.Start(words[1]); break;
							case "stop": VirtualController.Stop(words[1]); break;
							case "step": VirtualController.Step(words[1]); break;
							case "mode": VirtualController.SetOperatingMode((OperatingModeType)Enum.Parse(typeof(OperatingModeType), words[1])); break;
							case "state": VirtualController.SetState((StateType)Enum.Parse(typeof(StateType), words[1])); break;
							case "mastership": VirtualController.HoldMastershipElsewhere(words[1] == "on"); break;
						}
					}));
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.GetBaseException().Message);
				}
			}
		}
	}
}
