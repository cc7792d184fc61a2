// Stand-in for the robot controller, a device: one in-process controller that the Dcl objects read and that
// raises their events. Its settings come from controller.xml beside this library, or from the file that the
// environment variable CONTROLLER_SETTINGS names: the tasks, the operating mode at start, the rights the user
// lacks, the service routines and the HOME folder. The public methods are the device side, called by tests
// and by a run that acts as the robot. It runs straight-line RAPID only: a step executes the instruction at
// the program pointer, follows calls of PROCs and returns after their last instruction.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Dcl.Rapid;

namespace DRAVEVIO.Robotics.Dcl
{
	public static class VirtualController
	{
		internal enum Change { ProgramPointer, MotionPointer, Program, Execution, Build, Mode, State }

		internal class TaskData
		{
			public TaskInfo Info;
			public TaskType Type;
			public Module[] Modules = new Module[0];
			public ProgramPointer PP;
			public MotionPointer MP;
			public ExecutionState State = ExecutionState.Stopped;
			public readonly Stack<ProgramPointer> Calls = new Stack<ProgramPointer>();
		}

		/// <summary>Raised with the task's name (null for the controller) on every change.</summary>
		internal static event Action<string, Change> Changed;
		internal static List<TaskData> Tasks;
		internal static string[] ServiceRoutines, LackedRights;
		internal static OperatingModeType Mode;
		internal static StateType State;
		private static int _mastership;
		private static bool _mastershipElsewhere;

		static VirtualController() { Reset(); }

		internal static string HomeDirectory { get; private set; }

		/// <summary>Starts afresh from the settings file: no programs, no mastership held.</summary>
		public static void Reset()
		{
			string path = Environment.GetEnvironmentVariable("CONTROLLER_SETTINGS")
				?? Path.Combine(Path.GetDirectoryName(typeof(VirtualController).Assembly.Location), "controller.xml");
			XElement root = XElement.Load(path);
			Func<string, string, string[]> all = (element, attribute) => root.Elements(element).Select(e => (string)e.Attribute(attribute)).ToArray();
			Tasks = root.Elements("Task").Select(t => new TaskData
			{
				Info = new TaskInfo((string)t.Attribute("name")),
				Type = (TaskType)Enum.Parse(typeof(TaskType), (string)t.Attribute("type"))
			}).ToList();
			ServiceRoutines = all("ServiceRoutine", "name");
			LackedRights = all("Lacks", "right");
			Mode = (OperatingModeType)Enum.Parse(typeof(OperatingModeType), (string)root.Attribute("mode"));
			HomeDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), (string)root.Attribute("home")));
			State = StateType.MotorsOn;
			_mastership = 0;
			_mastershipElsewhere = false;
		}

		public static void SetOperatingMode(OperatingModeType mode)
		{
			Mode = mode;
			Changed?.Invoke(null, Change.Mode);
		}

		public static void SetState(StateType state)
		{
			State = state;
			Changed?.Invoke(null, Change.State);
		}

		/// <summary>Another client takes (true) or releases (false) mastership.</summary>
		public static void HoldMastershipElsewhere(bool held) => _mastershipElsewhere = held;

		public static bool MastershipHeld => _mastership > 0;

		public static void Start(string task) => SetExecution(Find(task), ExecutionState.Running);

		public static void Stop(string task) => SetExecution(Find(task), ExecutionState.Stopped);

		/// <summary>Executes the instruction at the program pointer.</summary>
		public static void Step(string task)
		{
			TaskData t = Find(task);
			ProgramPointer pp = t.PP ?? throw new GeneralException("No program pointer in " + task);
			string word = Regex.Match(Find(pp.Position).Lines[pp.Position.StartRow - 1], @"\w+").Value;
			if (word.StartsWith("Move", StringComparison.OrdinalIgnoreCase))
			{
				t.MP = new MotionPointer(pp.Position, pp.Routine);
				Changed?.Invoke(task, Change.MotionPointer);
			}
			RoutineInfo called = Routine(t, word);
			if (called != null && called.Instructions.Count > 0)
			{
				t.Calls.Push(pp);
				t.PP = new ProgramPointer(called.Instructions[0], called);
			}
			else
			{
				int next = pp.Routine.Instructions.IndexOf(pp.Position) + 1;
				while (next == pp.Routine.Instructions.Count && t.Calls.Count > 0)
				{
					pp = t.Calls.Pop();
					next = pp.Routine.Instructions.IndexOf(pp.Position) + 1;
				}
				t.PP = next < pp.Routine.Instructions.Count ? new ProgramPointer(pp.Routine.Instructions[next], pp.Routine) : MainPointer(t);
			}
			Changed?.Invoke(task, Change.ProgramPointer);
		}

		internal static TaskData Find(string task) => Tasks.First(t => t.Info.Name == task);

		internal static Module Find(TextPos position) =>
			Find(position.ModuleInfo.TaskInfo.Name).Modules.First(m => m.Info.Url == position.ModuleInfo.Url);

		internal static void RequestMaster()
		{
			if (_mastershipElsewhere) throw new GeneralException("Mastership is held by another client.");
			_mastership++;
		}

		internal static void ReleaseMaster() => _mastership = Math.Max(0, _mastership - 1);

		/// <summary>Puts the program pointer of every normal task with a program on main's first instruction.</summary>
		internal static void ResetPCP()
		{
			List<TaskData> tasks = Tasks.Where(t => t.Type == TaskType.NORMAL && t.Modules.Length > 0).ToList();
			if (tasks.Any(t => MainPointer(t) == null)) throw new GeneralException("No routine main.", null, -1073442809);
			foreach (TaskData t in tasks)
			{
				t.Calls.Clear();
				t.PP = MainPointer(t);
				Changed?.Invoke(t.Info.Name, Change.ProgramPointer);
			}
		}

		/// <summary>Replaces the task's program: a .pgf file (XML listing module files) or a .prg file (modules' text).</summary>
		internal static BuildStatusType Load(TaskData t, string path, bool pgf)
		{
			string[] texts;
			try
			{
				string text = File.ReadAllText(path);
				texts = pgf ? XElement.Parse(text).Elements("Module").Select(m => File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), m.Value))).ToArray()
					: new[] { text };
			}
			catch (Exception ex)
			{
				throw new GeneralException("Cannot read the program " + path, ex);
			}
			BuildStatusType status = BuildStatusType.Aborted;
			try
			{
				t.Modules = texts.SelectMany(text => Parse(t.Info, text)).ToArray();
				t.Calls.Clear();
				t.MP = null;
				t.PP = MainPointer(t);
				Changed?.Invoke(t.Info.Name, Change.Program);
				if (t.PP != null) Changed?.Invoke(t.Info.Name, Change.ProgramPointer);
				status = t.PP == null ? BuildStatusType.ProgrammedStarted : BuildStatusType.Ok;
			}
			catch (FormatException)
			{
			}
			Changed?.Invoke(t.Info.Name, Change.Build);
			return status;
		}

		private static IEnumerable<Module> Parse(TaskInfo task, string text)
		{
			List<Module> modules = new List<Module>();
			List<string> lines = null;
			foreach (string line in text.Replace("\r", "").Split('\n'))
			{
				if (lines == null && !Regex.IsMatch(line, @"^\s*MODULE\b", RegexOptions.IgnoreCase)) continue;
				(lines = lines ?? new List<string>()).Add(line);
				if (!Regex.IsMatch(line, @"^\s*ENDMODULE\b", RegexOptions.IgnoreCase)) continue;
				modules.Add(new Module(task, lines.ToArray()));
				lines = null;
			}
			if (lines != null || modules.Count == 0) throw new FormatException("MODULE ... ENDMODULE expected.");
			return modules;
		}

		private static void SetExecution(TaskData t, ExecutionState state)
		{
			t.State = state;
			Changed?.Invoke(t.Info.Name, Change.Execution);
		}

		private static RoutineInfo Routine(TaskData t, string name) =>
			t.Modules.SelectMany(m => m.Routines).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

		private static ProgramPointer MainPointer(TaskData t)
		{
			RoutineInfo main = Routine(t, "main");
			return main != null && main.Instructions.Count > 0 ? new ProgramPointer(main.Instructions[0], main) : null;
		}
	}
}
