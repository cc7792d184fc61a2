// Stand-in for the maker's controller library (Dcl.Rapid): tasks, modules, routines and the program and motion
// pointers of the in-process robot controller (VirtualController), and the events it raises.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRAVEVIO.Robotics.Dcl.Rapid
{
	public enum ExecutionState { Running, Stopped, Off, Unknown }

	public enum ExecutionStatus { EXECUTION_READY, EXECUTION_RUNNING }

	public enum TaskType { NORMAL, STATIC, SEMISTATIC }

	public enum BuildStatusType { Ok, Aborted, ProgrammedStarted }

	public enum LoadMode { REPLACE }

	public enum RobExecutionType { Both }

	public enum TaskMotionState { ContIdle, Moving }

	public class TaskInfo
	{
		public TaskInfo(string name) { Name = name; }
		public string Name { get; }
		public string Url => DclBase.ControllerUrl + "/RAPID/" + Name;
	}

	public class ModuleInfo
	{
		public ModuleInfo(TaskInfo task, string name, bool readOnly, bool encoded, bool viewOnly)
		{
			TaskInfo = task; Name = name; IsReadOnly = readOnly; IsEncoded = encoded; IsViewOnly = viewOnly;
		}
		public TaskInfo TaskInfo { get; }
		public string Name { get; }
		public string Url => TaskInfo.Url + "/" + Name;
		public bool IsReadOnly { get; }
		public bool IsEncoded { get; }
		public bool IsViewOnly { get; }
	}

	public class RoutineInfo
	{
		internal readonly List<TextPos> Instructions = new List<TextPos>();

		public RoutineInfo(string name, ModuleInfo module) { Name = name; ModuleInfo = module; }
		public string Name { get; }
		public ModuleInfo ModuleInfo { get; }
		public string TaskUrl => ModuleInfo.TaskInfo.Url;
		public string ModuleUrl => ModuleInfo.Url;
	}

	/// <summary>A range of a module's text; rows and columns from 1, the end column just past the range.</summary>
	public class TextPos
	{
		public TextPos(ModuleInfo module, int startRow, int startColumn, int endRow, int endColumn)
		{
			ModuleInfo = module; StartRow = startRow; StartColumn = startColumn; EndRow = endRow; EndColumn = endColumn;
		}
		public ModuleInfo ModuleInfo { get; }
		public int StartRow { get; }
		public int StartColumn { get; }
		public int EndRow { get; }
		public int EndColumn { get; }

		public override bool Equals(object obj) => obj is TextPos p && p.ModuleInfo.Url == ModuleInfo.Url && p.StartRow == StartRow
			&& p.StartColumn == StartColumn && p.EndRow == EndRow && p.EndColumn == EndColumn;
		public override int GetHashCode() => StartRow;
	}

	public class ProgramPointer
	{
		public ProgramPointer(TextPos position, RoutineInfo routine) { Position = position; Routine = routine; }
		public TextPos Position { get; }
		public RoutineInfo Routine { get; }
		public RobExecutionType Type => RobExecutionType.Both;
	}

	public class MotionPointer
	{
		public MotionPointer(TextPos position, RoutineInfo routine) { Position = position; Routine = routine; }
		public TextPos Position { get; }
		public RoutineInfo Routine { get; }
	}

	public class ModuleAttributes
	{
		public bool Encoded { get; internal set; }
		public bool NoView { get; internal set; }
		public bool NoStepIn { get; internal set; }
	}

	public class PositionCollection : List<TextPos> { }

	/// <summary>A loaded module: <c>MODULE name[(attributes)]</c> ... <c>ENDMODULE</c>, its PROC/FUNC/TRAP routines and their instructions.</summary>
	public class Module
	{
		private const RegexOptions Any = RegexOptions.IgnoreCase;
		internal readonly string[] Lines;
		internal readonly List<RoutineInfo> Routines = new List<RoutineInfo>();
		internal readonly List<TextPos> Moves = new List<TextPos>();

		/// <exception cref="FormatException">The text does not parse.</exception>
		internal Module(TaskInfo task, string[] lines)
		{
			Match head = Regex.Match(lines[0], @"^\s*MODULE\s+(\w+)\s*(\((.*)\))?\s*$", Any);
			if (!head.Success) throw new FormatException(lines[0]);
			string[] attributes = head.Groups[3].Value.ToUpperInvariant().Split(',').Select(a => a.Trim()).ToArray();
			Func<string, bool> has = a => attributes.Contains(a);
			Lines = lines;
			Info = new ModuleInfo(task, head.Groups[1].Value, has("READONLY"), has("ENCODED"), has("VIEWONLY"));
			Attributes = new ModuleAttributes { Encoded = has("ENCODED"), NoView = has("NOVIEW"), NoStepIn = has("NOSTEPIN") };
			RoutineInfo routine = null;
			string[] parameters = new string[0];
			for (int row = 2; row < lines.Length; row++)
			{
				string s = Regex.Replace(lines[row - 1], "\\s*![^\"]*$", "").Trim();
				Match start = Regex.Match(s, @"^(LOCAL\s+)?(PROC|FUNC\s+\w+|TRAP)\s+(\w+)", Any);
				bool end = Regex.IsMatch(s, @"^END(PROC|FUNC|TRAP)\b", Any);
				if (routine == null)
				{
					if (end) throw new FormatException(s);
					if (start.Success)
					{
						Routines.Add(routine = new RoutineInfo(start.Groups[3].Value, Info));
						parameters = Regex.Matches(Regex.Match(s, @"\((.*)\)").Groups[1].Value, @"(\w+)\s*(?=[,|]|$)").Cast<Match>()
							.Select(m => m.Groups[1].Value.ToUpperInvariant()).ToArray();
					}
				}
				else if (end) routine = null;
				else if (start.Success) throw new FormatException(s);
				else if (s.EndsWith(";") && !Regex.IsMatch(s, @"^(LOCAL\s+)?(VAR|PERS|CONST)\s", Any))
				{
					int column = lines[row - 1].IndexOf(s[0]) + 1;
					TextPos position = new TextPos(Info, row, column, row, column + s.Length);
					routine.Instructions.Add(position);
					// A target that is the routine's parameter has no data of its own to modify.
					if (s.StartsWith("Move", StringComparison.OrdinalIgnoreCase)
						&& !parameters.Contains(Regex.Match(s, @"^\w+\s+(\w+)").Groups[1].Value.ToUpperInvariant())) Moves.Add(position);
				}
				else if (s.Length > 0 && !s.StartsWith("!") && !s.EndsWith(";")
					&& !Regex.IsMatch(s, @"^(IF|ELSEIF|ELSE|ENDIF|WHILE|ENDWHILE|FOR|ENDFOR|TEST|CASE|DEFAULT|ENDTEST|ERROR)\b", Any))
					throw new FormatException(s);
			}
			if (routine != null) throw new FormatException("END" + routine.Name);
		}

		public ModuleInfo Info { get; }
		public ModuleAttributes Attributes { get; }
		public int RowCount => Lines.Length;

		/// <param name="endRow">-1: to the end.</param>
		public string GetText(int startRow, int endRow) =>
			string.Join("\n", Lines, startRow - 1, (endRow == -1 ? Lines.Length : endRow) - startRow + 1);

		public bool ContainsModPosObjects(TextPos range) => Moves.Any(p => p.StartRow >= range.StartRow && p.EndRow <= range.EndRow);
	}

	public class Rapid : IDisposable
	{
		public delegate void RapidExecutionStateChangeHandler(object sender, ExecutionStateArgs e);
		public delegate void ExecutionStatusChangeHandler(object sender, ExecutionStatusArgs e);

		public class TaskExecutionState
		{
			public TaskExecutionState(string name, ExecutionState state) { Name = name; State = state; }
			public string Name { get; }
			public ExecutionState State { get; }
		}

		public class ExecutionStateArgs : EventArgs
		{
			public ExecutionStateArgs(params TaskExecutionState[] tasks) { Task = tasks; }
			public TaskExecutionState[] Task { get; }
		}

		public class ExecutionStatusArgs : EventArgs
		{
			public ExecutionStatusArgs(ExecutionStatus status) { Status = status; }
			public ExecutionStatus Status { get; }
		}

		public Rapid() { VirtualController.Changed += OnChanged; }

		public TaskInfo[] Tasks => VirtualController.Tasks.Select(t => t.Info).ToArray();
		public ExecutionStatus ExecutionStatus => VirtualController.Tasks.Any(t => t.State == ExecutionState.Running)
			? ExecutionStatus.EXECUTION_RUNNING : ExecutionStatus.EXECUTION_READY;
		public event RapidExecutionStateChangeHandler ExecutionStateChange;
		public event ExecutionStatusChangeHandler ExecutionStatusChanged;

		public void ResetPCP() => VirtualController.ResetPCP();

		/// <summary>The positions of the Move instructions in the tasks' programs whose targets can be modified.</summary>
		public PositionCollection GetAllModPossible()
		{
			PositionCollection positions = new PositionCollection();
			positions.AddRange(VirtualController.Tasks.SelectMany(t => t.Modules).SelectMany(m => m.Moves));
			return positions;
		}

		private void OnChanged(string task, VirtualController.Change change)
		{
			if (change != VirtualController.Change.Execution) return;
			ExecutionStateChange?.Invoke(this, new ExecutionStateArgs(new TaskExecutionState(task, VirtualController.Find(task).State)));
			ExecutionStatusChanged?.Invoke(this, new ExecutionStatusArgs(ExecutionStatus));
		}

		public void Dispose() => VirtualController.Changed -= OnChanged;
	}

	public class Task : IDisposable
	{
		public delegate void PCPChangeHandler(object sender, PCPArgs e);
		public delegate void MotionPointerChangeHandler(object sender, PCPArgs e);
		public delegate void ProgramChangeHandler(object sender, ProgramArgs e);
		public delegate void ExecutionStateChangeHandler(object sender, ExecutionStateArgs e);

		public class PCPArgs : EventArgs
		{
			public PCPArgs(TextPos position, RoutineInfo routine) { PCPPos = position; Routine = routine; }
			public TextPos PCPPos { get; }
			public RoutineInfo Routine { get; }
		}

		public class ProgramArgs : EventArgs { }

		public class ExecutionStateArgs : EventArgs
		{
			public ExecutionStateArgs(ExecutionState state) { ExecutionState = state; }
			public ExecutionState ExecutionState { get; }
		}

		public Task(TaskInfo info)
		{
			Info = info;
			VirtualController.Changed += OnChanged;
		}

		private VirtualController.TaskData Data => VirtualController.Find(Name);
		public TaskInfo Info { get; }
		public string Name => Info.Name;
		public TaskType Type => Data.Type;
		public ExecutionState ExecutionState => Data.State;
		public bool ProgramExist => Data.Modules.Length > 0;
		public TaskMotionState MotionPointerState => ExecutionState == ExecutionState.Running ? TaskMotionState.Moving : TaskMotionState.ContIdle;
		public ProgramPointer ProgramPointer => Data.PP;
		public MotionPointer MotionPointer => Data.MP;

		public event EventHandler BuildStatus;
		public event PCPChangeHandler ProgramPointerChanged;
		public event MotionPointerChangeHandler MotionPointerChanged;
		public event ProgramChangeHandler ProgramChanged;
		public event ExecutionStateChangeHandler ExecutionStateChanged;

		public Module GetModule(string name) => Data.Modules.FirstOrDefault(m => m.Info.Name == name);

		/// <summary>Loads a .pgf program: XML listing the module files.</summary>
		public BuildStatusType LoadProgram(string path, LoadMode mode, bool unused) => VirtualController.Load(Data, path, true);

		/// <summary>Loads a .prg program: the modules' text.</summary>
		public BuildStatusType LoadS4Program(string path) => VirtualController.Load(Data, path, false);

		private void OnChanged(string task, VirtualController.Change change)
		{
			if (task != Name) return;
			switch (change)
			{
				case VirtualController.Change.ProgramPointer: ProgramPointerChanged?.Invoke(this, new PCPArgs(Data.PP.Position, Data.PP.Routine)); break;
				case VirtualController.Change.MotionPointer: MotionPointerChanged?.Invoke(this, new PCPArgs(Data.MP.Position, Data.MP.Routine)); break;
				case VirtualController.Change.Program: ProgramChanged?.Invoke(this, new ProgramArgs()); break;
				case VirtualController.Change.Execution: ExecutionStateChanged?.Invoke(this, new ExecutionStateArgs(ExecutionState)); break;
				case VirtualController.Change.Build: BuildStatus?.Invoke(this, EventArgs.Empty); break;
			}
		}

		public void Dispose() => VirtualController.Changed -= OnChanged;
	}
}
