/*
 * Wraps one controller connection for a view. Init creates the controller and rapid objects,
 * SetTask attaches a task, and SetRoutine picks the routine and module shown; every event of these
 * objects is raised again with this object as sender. Program pointer, motion pointer and program
 * changes of the task pass on only between Watch and Sleep. While asleep, the latest pointer
 * arguments are kept so that Watch can replay them. The title text follows the task's program
 * pointer on every pointer or program change, watched or not, and State, Mode and
 * RapidExecutionStatus read the controller and rapid objects unchecked, so they need Init first.
 */
using System;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Dcl.Rapid;

namespace DRAVEVIO.Robotics.Tps.Production
{
	/// <summary>
	/// The view's connection to the controller: owns the controller, the rapid object and the task shown,
	/// with the module and routine shown, and hands their events on with itself as sender.
	/// </summary>
	internal class ControllerServer : IDisposable
	{
		#region Private Fields

		private Controller			_controller;
		private DRAVEVIO.Robotics.Dcl.Rapid.Rapid _rapid;
		private Task				_task;
		private Module				_module;
		private RoutineInfo			_routineInfo;
		/// <summary>
		/// False until Watch is called, so pointer events that come before the first Watch are held
		/// back and program changes are not passed on.
		/// </summary>
		private bool				_watching;
		private bool				_updatedNeeded;
		/// <summary>
		/// Last program pointer arguments received while asleep. A later one replaces it, so Watch
		/// replays at most one, and SetTask or a program change clears it.
		/// </summary>
		private Task.PCPArgs		_pendingPCP;
		/// <summary>
		/// The same for the motion pointer, under the same rules as the program pointer field
		/// above.
		/// </summary>
		private Task.PCPArgs		_pendingMP;
		private string				_titleText = string.Empty;

		#endregion Private Fields

		#region Events

		public event Task.PCPChangeHandler				TaskProgramPointerChanged;
		public event Task.MotionPointerChangeHandler	TaskMotionPointerChanged;
		public event Task.ProgramChangeHandler			TaskProgramChanged;
		public event Task.ExecutionStateChangeHandler	TaskExecutionStateChanged;
		public event StateChangeHandler					ControllerStateChanged;
		public event OperatingModeChangeHandler			ControllerOperatingModeChanged;
		public event DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusChangeHandler RapidExecutionStatusChanged;
		public event EventHandler						TitleTextChanged;

		#endregion Events

		#region Public Properties

		public Controller Controller
		{
			get	{return this._controller;	}
		}

		public DRAVEVIO.Robotics.Dcl.Rapid.Rapid Rapid
		{
			get	{return this._rapid;	}
		}

		public Task Task
		{
			get	{return this._task;	}
		}

		public Module Module
		{
			get	{return this._module;	}
		}

		public RoutineInfo RoutineInfo
		{
			get	{return this._routineInfo;	}
		}

		public ModuleAttributes ModuleAttributes
		{
			// Null, and the row count below 0, until SetRoutine has picked a module, and again
			// after each SetTask.
			get	{return this._module != null ? this._module.Attributes : null;	}
		}

		public int ModuleRowCount
		{
			get	{return this._module != null ? this._module.RowCount : 0;	}
		}

		/// <summary>
		/// Set when the program has changed: the next ShowText reloads the text.
		/// </summary>
		public bool UpdatedNeeded
		{
			// In this class only Task_ProgramChanged sets this to true; it stays true until set
			// false through the setter.
			get	{return this._updatedNeeded;	}
			set	{this._updatedNeeded = value;	}
		}

		public ProgramPointer ProgramPointer
		{
			get	{return this._task != null ? this._task.ProgramPointer : null;	}
		}

		public MotionPointer MotionPointer
		{
			get	{return this._task != null ? this._task.MotionPointer : null;	}
		}

		public StateType State
		{
			// No null check: this throws before Init or after Dispose, as do Mode and
			// RapidExecutionStatus.
			get	{return this._controller.State;	}
		}

		public OperatingModeType Mode
		{
			get	{return this._controller.OperatingMode;	}
		}

		public ExecutionState TaskExecutionState
		{
			// Unknown when no task is set, so callers need no null test for the task.
			get	{return this._task != null ? this._task.ExecutionState : ExecutionState.Unknown;	}
		}

		public ExecutionStatus RapidExecutionStatus
		{
			get	{return this._rapid.ExecutionStatus;	}
		}

		/// <summary>
		/// Where the program pointer of the task stands: "module in task/routine", empty without one.
		/// </summary>
		public string TitleText
		{
			get	{return this._titleText;	}
		}

		#endregion Public Properties

		#region Public Methods

		public void Init()
		{
			try
			{
				this._controller	= new Controller();
				this._rapid			= new DRAVEVIO.Robotics.Dcl.Rapid.Rapid();
				this._controller.StateChanged			+= new StateChangeHandler(Controller_StateChanged);
				this._controller.OperatingModeChanged	+= new OperatingModeChangeHandler(Controller_OperatingModeChanged);
				this._rapid.ExecutionStatusChanged		+= new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusChangeHandler(Rapid_ExecutionStatusChanged);
			}
			catch(GeneralException ex)
			{
				// A GeneralException goes to ReThrowException as it is; any other exception goes
				// to GenerateException with the method name, here and in the other public methods.
				ExceptionHelp.ReThrowException(this, "Init", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Init", ex);
			}
		}

		/// <summary>
		/// Shows the task; null drops the task shown.
		/// </summary>
		public void SetTask(TaskInfo taskInfo)
		{
			try
			{
				// The old task's handlers are removed before it is disposed, so its events no
				// longer reach this object.
				if(this._task != null)
				{
					this._task.ProgramPointerChanged	-= new Task.PCPChangeHandler(Task_ProgramPointerChanged);
					this._task.MotionPointerChanged		-= new Task.MotionPointerChangeHandler(Task_MotionPointerChanged);
					this._task.ProgramChanged			-= new Task.ProgramChangeHandler(Task_ProgramChanged);
					this._task.ExecutionStateChanged	-= new Task.ExecutionStateChangeHandler(Task_ExecutionStateChanged);
					this._task.Dispose();
					this._task = null;
				}
				// Module, routine and pending pointer arguments belong to the old task; clearing
				// them keeps Watch from replaying the old task's pointers for the new one.
				this._module		= null;
				this._routineInfo	= null;
				this._pendingPCP	= null;
				this._pendingMP		= null;

				if(taskInfo != null)
				{
					this._task = new Task(taskInfo);
					this._task.ProgramPointerChanged	+= new Task.PCPChangeHandler(Task_ProgramPointerChanged);
					this._task.MotionPointerChanged		+= new Task.MotionPointerChangeHandler(Task_MotionPointerChanged);
					this._task.ProgramChanged			+= new Task.ProgramChangeHandler(Task_ProgramChanged);
					this._task.ExecutionStateChanged	+= new Task.ExecutionStateChangeHandler(Task_ExecutionStateChanged);
				}
				// With no task the program pointer is null, so the title becomes empty and
				// TitleTextChanged fires if it was not empty before.
				this.UpdateTitleText();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "SetTask", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "SetTask", ex);
			}
		}

		/// <summary>
		/// Makes the routine and its module the ones shown.
		/// </summary>
		public void SetRoutine(RoutineInfo routineInfo)
		{
			try
			{
				// Needs SetTask first: with no task, or a null routineInfo, the dereference throws
				// and GenerateException reports it. The module is looked up in the current task by
				// the name of the routine's module.
				this._routineInfo	= routineInfo;
				this._module		= this._task.GetModule(routineInfo.ModuleInfo.Name);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "SetRoutine", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "SetRoutine", ex);
			}
		}

		/// <summary>
		/// Hands the pointer and program events on again, first those that came while asleep.
		/// </summary>
		public void Watch()
		{
			// Set before the replay so that the replayed calls pass the events on and clear the
			// pending fields. Only pointer changes are replayed; a program change while asleep is
			// not, though UpdatedNeeded stays set.
			this._watching = true;
			if(this._pendingPCP != null)
			{
				this.Task_ProgramPointerChanged(this._task, this._pendingPCP);
			}
			if(this._pendingMP != null)
			{
				this.Task_MotionPointerChanged(this._task, this._pendingMP);
			}
		}

		/// <summary>
		/// Stops handing the pointer and program events on.
		/// </summary>
		public void Sleep()
		{
			// Execution state, controller state, operating mode and rapid status events keep
			// passing on while asleep.
			this._watching = false;
		}

		public void Dispose()
		{
			try
			{
				// SetTask(null) first detaches and disposes the task. Each object is checked for
				// null and set to null after disposal, so Dispose also works before Init and a
				// second time.
				this.SetTask(null);
				if(this._rapid != null)
				{
					this._rapid.ExecutionStatusChanged -= new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusChangeHandler(Rapid_ExecutionStatusChanged);
					this._rapid.Dispose();
					this._rapid = null;
				}
				if(this._controller != null)
				{
					this._controller.StateChanged			-= new StateChangeHandler(Controller_StateChanged);
					this._controller.OperatingModeChanged	-= new OperatingModeChangeHandler(Controller_OperatingModeChanged);
					this._controller.Dispose();
					this._controller = null;
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Dispose", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Dispose", ex);
			}
		}

		#endregion Public Methods

		#region Private Methods

		private void UpdateTitleText()
		{
			// Built from the routine where the program pointer stands, not from the routine shown.
			// For example, module M1, task T1 and routine main give "M1 in T1/main".
			ProgramPointer pp	= this.ProgramPointer;
			string title		= string.Empty;
			if(pp != null)
			{
				title = pp.Routine.ModuleInfo.Name + " in " + this._task.Name + "/" + pp.Routine.Name;
			}
			// TitleTextChanged fires only when the text differs, so pointer moves within one
			// routine raise nothing.
			if(title != this._titleText)
			{
				this._titleText = title;
				if(this.TitleTextChanged != null)
				{
					this.TitleTextChanged(this, EventArgs.Empty);
				}
			}
		}

		#endregion Private Methods

		#region Delegate Handlers

		private void Task_ProgramPointerChanged(object sender, Task.PCPArgs e)
		{
			try
			{
				// The title follows the pointer even while asleep. While watching, the pending
				// arguments are cleared and the event is passed on; while asleep they are kept for
				// Watch instead.
				this.UpdateTitleText();
				this._pendingPCP = this._watching ? null : e;
				if(this._watching && this.TaskProgramPointerChanged != null)
				{
					this.TaskProgramPointerChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				// Exceptions from subscribers or from the title update are caught and given to
				// HandleException, as in every handler below.
				ExceptionHelp.HandleException(this, "Task_ProgramPointerChanged", ex);
			}
		}

		private void Task_MotionPointerChanged(object sender, Task.PCPArgs e)
		{
			try
			{
				this._pendingMP = this._watching ? null : e;
				if(this._watching && this.TaskMotionPointerChanged != null)
				{
					this.TaskMotionPointerChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Task_MotionPointerChanged", ex);
			}
		}

		private void Task_ProgramChanged(object sender, Task.ProgramArgs e)
		{
			try
			{
				// A new program makes the held pointer arguments stale, so they are dropped. Only
				// the change itself is kept, through UpdatedNeeded, and it is passed on only if
				// watching.
				this._updatedNeeded	= true;
				this._pendingPCP	= null;
				this._pendingMP		= null;
				this.UpdateTitleText();
				if(this._watching && this.TaskProgramChanged != null)
				{
					this.TaskProgramChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Task_ProgramChanged", ex);
			}
		}

		private void Task_ExecutionStateChanged(object sender, Task.ExecutionStateArgs e)
		{
			try
			{
				// Passed on whether watching or not, as are the controller and rapid events below.
				if(this.TaskExecutionStateChanged != null)
				{
					this.TaskExecutionStateChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Task_ExecutionStateChanged", ex);
			}
		}

		private void Controller_StateChanged(object sender, StateTypeArgs e)
		{
			try
			{
				if(this.ControllerStateChanged != null)
				{
					this.ControllerStateChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Controller_StateChanged", ex);
			}
		}

		private void Controller_OperatingModeChanged(object sender, OperatingModeTypeArgs e)
		{
			try
			{
				if(this.ControllerOperatingModeChanged != null)
				{
					this.ControllerOperatingModeChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Controller_OperatingModeChanged", ex);
			}
		}

		private void Rapid_ExecutionStatusChanged(object sender, DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusArgs e)
		{
			try
			{
				if(this.RapidExecutionStatusChanged != null)
				{
					this.RapidExecutionStatusChanged(this, e);
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Rapid_ExecutionStatusChanged", ex);
			}
		}

		#endregion Delegate Handlers
	}
}
