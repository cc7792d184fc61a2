/*
 * Displays the RAPID program text of one controller task and keeps the view on either the program
 * pointer or the motion pointer. ControllerServer raises pointer-changed and program-changed
 * events. Each handler marshals onto the control's thread with Invoke, stores a fresh PointerEx
 * and calls ShowText. ShowText picks and loads a window of module rows and redraws both pointer
 * markers. The handlers share _programPointer, _motionPointer, _ppTasks, _lastTask and FollowMP.
 * Init has to run before text is shown, because GetContext walks the service-routine list that
 * Init loads.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Production
{
	internal class ProdRapidTextBox : RapidTextBox
	{
		#region Private Fields

		private TpsResourceManager	_tpsRM;
		/// <summary>
		/// Last known program pointer, set by pointer events or fetched from the server; null means
		/// no program pointer to show.
		/// </summary>
		internal PointerEx			_programPointer;
		internal PointerEx			_motionPointer;
		private TpsViewProductionWnd _parent;
		/// <summary>
		/// While true, Task_ProgramChange drops program-changed events instead of reloading the
		/// text.
		/// </summary>
		internal bool				_loadInternal;
		/// <summary>
		/// Backing field for FollowMP; true keeps the view on the motion pointer, false on the
		/// program pointer.
		/// </summary>
		private bool				_followMP;
		private SolidBrush			_brush;
		internal ControllerServer	_ctrlServer;
		private RobObjectInfo[]		_serviceRoutines;
		/// <summary>
		/// The same settings object handed to the base class, so NoTextMessage written by the
		/// FollowMP setter reaches the editor.
		/// </summary>
		private IRapidTextBoxSettings _settingsCopy;
		/// <summary>
		/// Text range currently selected for the motion pointer, read by CheckModPos; null whenever
		/// the motion pointer is not drawn in the loaded module.
		/// </summary>
		internal TextPos			_selText;
		/// <summary>
		/// Set by MoveToMain so that the next ShowText reloads and rescrolls even if the pointer
		/// row is already visible.
		/// </summary>
		internal bool				_movedToMain;
		/// <summary>
		/// Maps each task name to the last program-pointer PointerEx seen for it; keys come from
		/// Init with null values, and Update_PCP locks SyncRoot around its read and write.
		/// </summary>
		private System.Collections.Hashtable 
									_ppTasks;
		/// <summary>
		/// Task URL of the routine in the most recent program-pointer event; Update_PCP compares
		/// against it to tell whether consecutive events come from the same task.
		/// </summary>
		private string				_lastTask;
		#endregion Private Fields


		/// <summary>
		/// Builds the controller server and hooks its three task events; any exception is passed to
		/// ExceptionHelp, as in every method here.
		/// </summary>
		public ProdRapidTextBox(TpsViewProductionWnd parent, IRapidTextBoxSettings  iRpdTxtBoxSettings, System.Drawing.Size sz) :
			base(iRpdTxtBoxSettings, sz)
		{
			try
			{
				this._parent			= parent;
				this._tpsRM				= new TpsResourceManager();
				this._ctrlServer		= new ControllerServer();
				this._programPointer	= null;
				this._motionPointer		= null;
				this._serviceRoutines	= null;
				this._loadInternal		= false;
				this._followMP			= false;
				this._brush				= new SolidBrush(Color.White);
				
				// These events are handled through Invoke, so the handlers touch the control only
				// on its own thread.
				this._ctrlServer.TaskProgramPointerChanged	+= new Task.PCPChangeHandler(Task_PCPChange);
				this._ctrlServer.TaskMotionPointerChanged	+= new Task.MotionPointerChangeHandler(Task_MotionPointerChange);
				this._ctrlServer.TaskProgramChanged			+= new Task.ProgramChangeHandler(Task_ProgramChange);
				this._settingsCopy							= iRpdTxtBoxSettings;
				this._selText								= null;
				this._movedToMain							= false;
				this._ppTasks								= new Hashtable();
				this._lastTask								= String.Empty;

				this.Name								= "PrdWndRapTB";
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ProdRapidTextBox", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ProdRapidTextBox", ex);
			}
		}

		#region Public Properties

		/// <summary>
		/// The setter acts only on a real change and swaps the empty-view message between the
		/// motion-pointer text and the program-pointer text before storing the flag.
		/// </summary>
		public bool FollowMP
		{
			get
			{
				return this._followMP;
			}
			set
			{
				try
				{
					if(this._followMP != value)
					{
						if(value)	//Follow MP
						{
							this._settingsCopy.NoTextMessage = this._tpsRM.GetString("VIEWPROD_TXT_NONEMP");
						}
						else	//Follow PP
						{
							this._settingsCopy.NoTextMessage = this._tpsRM.GetString("VIEWPROD_TXT_NONEPP");
						}

						this._followMP = value;
					}
				}
				catch(GeneralException ex)
				{
					ExceptionHelp.ReThrowException(this, "set_ShowTextAtMotionPointer", ex);
				}
				catch(System.Exception ex)
				{
					ExceptionHelp.GenerateException(this, "set_ShowTextAtMotionPointer", ex);
				}
			}
		}

		#endregion

		#region Delegate Handlers
		
		/// <summary>
		/// Runs the update synchronously on the control's thread; errors are handled here and not
		/// rethrown to the event source.
		/// </summary>
		private void Task_PCPChange(object sender, Task.PCPArgs e)
		{
			try
			{
				this.Invoke(new EventHandler(this.Update_PCP), new object[]{sender, e});
			}
			catch(System.Exception ex)
			{
                ExceptionHelp.HandleException(this, "Task_PCPChange", ex);
			}
		}
		
		/// <summary>
		/// Stores the new program pointer and decides which pointer to display. Events whose
		/// routine belongs to another task than the server's are ignored. When following the motion
		/// pointer, the view stays on it unless the same task reports a program pointer that moved
		/// from its stored position; then FollowMP is switched off.
		/// </summary>
		private void Update_PCP(object sender, EventArgs e)
		{
			try
			{
				Task task = null;
				
				if (sender is ControllerServer)
				{
					task = ((ControllerServer)sender).Task;
				}
				
				if (task == null)
				{
					NetTrace.Write("WARNING: sender==null in DRAVEVIO.Robotics.Tps.Production.ProdRapidTextBox.Update_PCP\n");
					return;
				}

				Task.PCPArgs pcpArgs = e as Task.PCPArgs;
				
				// The event must come from the task currently shown; any other task's pointer is
				// dropped.
				if (pcpArgs.Routine.TaskUrl != task.Info.Url)
				{
					return;
				}
				ModuleInfo mInfo	= pcpArgs.PCPPos.ModuleInfo;
				this._programPointer= new PointerEx(pcpArgs.PCPPos, pcpArgs.Routine);
				PointerEx pointer	= this._programPointer;
				// pointer is what gets displayed and may be replaced by the motion pointer below;
				// newPointer is always the program pointer that gets stored.
				PointerEx	newPointer = pointer;
				if(task != null)
				{
					lock(this._ppTasks.SyncRoot)
					{
						if(this.FollowMP)
						{
							// Compares with the task of the previous event. A stored position
							// equal to the new one means the program pointer has not moved, so the
							// view stays on the motion pointer.
							if(newPointer.RoutineInfo.TaskUrl == this._lastTask)
							{
								PointerEx	oldPointer = this._ppTasks[task.Name] as PointerEx;
								if(oldPointer != null)
								{
									if(newPointer.Position.Equals(oldPointer.Position))
									{
										pointer = this._motionPointer;
									}
									else
									{
										this.FollowMP = false;
									}
								}
								else
								{
									pointer = this._motionPointer;
								}
							}
							else
							{
								pointer = this._motionPointer;
							}
						}
						else
						{
							this.FollowMP = false;
						}
						// Store the latest program pointer for this task; the next event compares
						// its position with this one.
						this._ppTasks[task.Name] = newPointer;
					}
				}

				this._lastTask	= newPointer.RoutineInfo.TaskUrl;
				// Still following the motion pointer: only the program-pointer marker is redrawn,
				// and the text is not scrolled.
				if(this.FollowMP)
				{
					this.SetProgramPointer();
				}
				else
				{
					// The buffer is reloaded when the event's module differs from the pointer's
					// module, or either is missing.
					this.ShowText(pointer, mInfo == null || pointer == null || mInfo.Url != pointer.ModuleInfo.Url);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Update_PCP", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Update_PCP", ex);
			}
		}

		private void Task_MotionPointerChange(object sender, Task.PCPArgs e)
		{
			try
			{
				this.Invoke(new EventHandler(this.Update_MotionPointer), new object[]{sender, e});
			}
			catch(System.Exception ex)
			{
                ExceptionHelp.HandleException(this, "Task_MotionPointerChange", ex);
			}
		}

		/// <summary>
		/// Stores the new motion pointer for the shown task. When following it, the text is
		/// scrolled to it through ShowText. Otherwise only the marker and selection are refreshed
		/// through UpdateMP.
		/// </summary>
		private void Update_MotionPointer(object sender, EventArgs e)
		{
			try
			{
				Task task = null;
				
				if(sender is ControllerServer)
				{
					task = ((ControllerServer)sender).Task;
				}
				
				if (task == null)
				{
					NetTrace.Write("WARNING: sender==null in DRAVEVIO.Robotics.Tps.Production.ProdRapidTextBox.Update_MotionPointer\n");
					return;
				}

				Task.PCPArgs pcpArgs = e as Task.PCPArgs;
				
				if (pcpArgs.Routine.TaskUrl != task.Info.Url)
				{
					return;
				}
				this._motionPointer = new PointerEx(pcpArgs.PCPPos, pcpArgs.Routine);
				if(this.FollowMP)
				{
					ModuleInfo mInfo = pcpArgs.PCPPos.ModuleInfo;
					this.ShowText(this._motionPointer, mInfo == null || this._motionPointer == null || mInfo.Url != this._motionPointer.ModuleInfo.Url);
				}
				else
				{
					this.UpdateMP(true);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Update_MotionPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Update_MotionPointer", ex);
			}
		}

		/// <summary>
		/// Redraws the motion-pointer selection, then asks the parent window to refresh its UI.
		/// When changeContext is false, the parent's _motionPointerChange flag is raised only for
		/// the duration of that refresh.
		/// </summary>
		private void UpdateMP(bool changeContext)
		{
			try
			{
				this.SetMotionPointer();
				if(!changeContext)
				{
					this._parent._motionPointerChange = true;
				}
				this._parent.UpdateAll_UI(null, EventArgs.Empty);
				if(!changeContext)
				{
					this._parent._motionPointerChange = false;
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateMP", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateMP", ex);
			}
		}

		/// <summary>
		/// Ignores program changes while _loadInternal is set; other changes are marshalled to
		/// Update_Program.
		/// </summary>
		private void Task_ProgramChange(object sender, Task.ProgramArgs e)
		{
			try
			{
				if(!this._loadInternal)
				{
					this.Invoke(new EventHandler(this.Update_Program), new object[]{sender, e});
				}
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Task_ProgramChange", ex);
			}
		}

		/// <summary>
		/// Re-reads both pointers from the server after the program changed and redisplays with a
		/// forced buffer refresh. The wait cursor is set and reset only if it was not already
		/// showing, so an outer caller's cursor survives.
		/// </summary>
		private void Update_Program(object sender, EventArgs e)
		{
			bool oldCursor = false;
			try
			{
				oldCursor = (Cursor.Current == Cursors.WaitCursor);
				if(!oldCursor)
				{
					Cursor.Current	= Cursors.WaitCursor;
				}
				this._motionPointer	= this.GetMotionPointer();
				this._programPointer = this.GetProgramPointer();

				this.ShowText(this.FollowMP ? this._motionPointer : this._programPointer, true);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Update_Program", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Update_Program", ex);
			}
			finally
			{
				if(!oldCursor)
				{
					Cursor.Current	= Cursors.Default;
				}
			}
		}

		#endregion Delegate Handlers
		
		#region Private Methods

		/// <summary>
		/// Loads BufferSize rows starting at startRow. If that window runs past the module end, -1
		/// is passed instead of an end row. Example: BufferSize 100, startRow 50, rowCount 120
		/// gives endRow 149, which is greater than 120, so -1 is sent.
		/// </summary>
		private void LoadText(int startRow, int rowCount)
		{
			try
			{

				int endRow = startRow + this.BufferSize - 1;
				if(endRow > rowCount)
				{
					endRow = -1;
				}
				string text = this._ctrlServer.Module.GetText(startRow, endRow);
				this.SetText(text, startRow, rowCount, false);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "LoadText", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "LoadText", ex);
			}
		}

		/// <summary>
		/// Selects the pointer's routine on the server as a side effect, then reports whether its
		/// text may be shown. It returns false for encoded, no-view or no-step-in modules, and for
		/// a routine named in the service-routine list. A null pointer leaves the result true.
		/// </summary>
		private bool GetContext(PointerEx pointer)
		{
			bool valid = true;
			try
			{
				if (pointer != null)
				{
					_ctrlServer.SetRoutine(pointer.RoutineInfo);
					ModuleAttributes attri = _ctrlServer.ModuleAttributes;
					if(attri != null)
					{
						if ( attri.Encoded || attri.NoView || attri.NoStepIn)
						{
							valid = false;
							return valid;
						}
					}
					foreach(RobObjectInfo oi in this._serviceRoutines)
					{
						if(oi.Name == pointer.RoutineInfo.Name)
						{
							valid = false;
							break;
						}
					}
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "GetContext", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "GetContext", ex);
			}

			return valid;
		}

		/// <summary>
		/// Central display routine. It switches the server to the pointer's routine, then chooses
		/// between reloading and scrolling to a new window or reloading in place. Afterwards it
		/// redraws both markers. A null or hidden pointer empties the view.
		/// </summary>
		private void ShowText(PointerEx pointer, bool refreshBuffer)
		{
			try
			{
				// The module URL is captured before GetContext switches the routine, so the module
				// change can be detected below.
				string oldModuleUrl	= string.Empty;
				if(this._ctrlServer.RoutineInfo != null)
				{
					oldModuleUrl = this._ctrlServer.RoutineInfo.ModuleUrl;
				}
				if(pointer == null || !GetContext(pointer))
				{
					this.Clear();
					return;
				}
				TextPos position = pointer.Position;

				// A pending update flag on the server forces a refresh and is consumed here.
				refreshBuffer			= refreshBuffer || this._ctrlServer.UpdatedNeeded;
				this._ctrlServer.UpdatedNeeded= false;

				// The pointer row relative to the top visible row. For example, TopMostRow 40 and
				// StartRow 45 give 5, which stays on screen when fewer than NoOfEditorRows.
				int newTopMostVisibleRow	= position.StartRow - this.TopMostRow; 
				int rows					= _ctrlServer.ModuleRowCount;

				// Rescroll when nothing is buffered, the pointer is off screen or on an unloaded
				// row, the module changed, or MoveToMain asked for it.
				if(this.BufferStartRow == -1 || 
					newTopMostVisibleRow >= this.NoOfEditorRows || 
					newTopMostVisibleRow < 0 || 
					this.GetText(position.StartRow) == string.Empty || 
					oldModuleUrl != this._ctrlServer.RoutineInfo.ModuleUrl ||
					this._movedToMain)
				{
					this._movedToMain			= false;
					int scrollingEdge			= position.StartRow;

					// Keep one row of context above the pointer, but pull the window up so the
					// last page is full. With 200 rows and 10 editor rows, StartRow 195 gives edge
					// max(190,1)=190, StartRow 50 gives 49, and StartRow 1 stays 1.
					if(scrollingEdge + this.NoOfEditorRows > rows)
					{
						scrollingEdge			= Math.Max(rows - this.NoOfEditorRows, 1);
					}
					else if(scrollingEdge > 1)
					{
						scrollingEdge--;
					}

					this.LoadText(scrollingEdge, rows);
					this.GoTo(scrollingEdge, 0);
				}
				else
				{
					if(refreshBuffer)
					{
						this.LoadText(this.TopMostRow, rows);
						this.GoTo(this.TopMostRow, 0);
					}
				}

				this.SetProgramPointer();
				this.UpdateMP(true);
				base.Invalidate();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ShowText", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ShowText", ex);
			}
		}

		/// <summary>
		/// Returns a snapshot of the server's motion pointer, or null when there is none;
		/// exceptions are only traced, so failures also yield null.
		/// </summary>
		internal PointerEx GetMotionPointer()
		{
			PointerEx pointer = null;
			try
			{
				MotionPointer mp = _ctrlServer.MotionPointer;
				if (mp != null)
				{
					pointer = new PointerEx(_ctrlServer.MotionPointer);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.TraceHandledSystemExceptions(this, "GetMotionPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.TraceHandledSystemExceptions(this, "GetMotionPointer", ex);
			}

			return pointer;
		}

		/// <summary>
		/// Same as GetMotionPointer for the program pointer: null when there is none or the read
		/// fails.
		/// </summary>
		internal PointerEx GetProgramPointer()
		{
			PointerEx pointer = null;
			try
			{
				ProgramPointer pp = _ctrlServer.ProgramPointer;
				if (pp != null)
				{
					pointer = new PointerEx(_ctrlServer.ProgramPointer);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.TraceHandledSystemExceptions(this, "GetProgramPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.TraceHandledSystemExceptions(this, "GetProgramPointer", ex);
			}
			return pointer;
		}

		/// <summary>
		/// Draws the program-pointer marker at its start row only when it lies in the module
		/// currently loaded; otherwise -1 hides it.
		/// </summary>
		private void SetProgramPointer()
		{
			try
			{
				if(this._programPointer != null && this._ctrlServer.Module != null && this._ctrlServer.Module.Info.Url == this._programPointer.Position.ModuleInfo.Url)
				{
					this.SetProgramPointer(this._programPointer.Position.StartRow);
				}
				else
				{
					this.SetProgramPointer(-1);
				}
				base.Invalidate();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "SetProgramPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "SetProgramPointer", ex);
			}
		}

		/// <summary>
		/// Selects the motion pointer's text range and marks its row when it lies in the loaded
		/// module. Columns are passed minus one to SelectTextRange. If the selection fails or the
		/// module differs, the marker is hidden and _selText cleared so CheckModPos returns false.
		/// </summary>
		private void SetMotionPointer()
		{
			try
			{
				this.ClearSelection();
				if(this._motionPointer != null && this._ctrlServer.Module != null && this._ctrlServer.Module.Info.Url == this._motionPointer.Position.ModuleInfo.Url)
				{
					this._selText = this._motionPointer.Position;
					if(this.SelectTextRange(this._motionPointer.Position.StartRow, this._motionPointer.Position.StartColumn-1, this._motionPointer.Position.EndRow, this._motionPointer.Position.EndColumn-1))
					{
						this.SetMotionPointer(this._motionPointer.Position.StartRow);
					}
					else
					{
						this._selText = null;
						this.SetMotionPointer(-1);
					}
				}
				else
				{
					this._selText = null;
					this.SetMotionPointer(-1);
				}
				base.Invalidate();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "SetMotionPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "SetMotionPointer", ex);
			}
		}

		/// <summary>
		/// Refetches both pointers and shows whichever FollowMP selects, always refreshing the
		/// buffer.
		/// </summary>
		private void Update_Pointers()
		{
			try
			{
				this._programPointer	= GetProgramPointer();
				this._motionPointer		= GetMotionPointer();
				this.ShowText(this.FollowMP ? this._motionPointer : this._programPointer, true);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Update_Pointers", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Update_Pointers", ex);
			}
		}

		#endregion Private Methods

		#region Protected Methods
		/// <summary>
		/// Detaches the event handlers only when the server has a task, then disposes the server
		/// and brush. Nothing runs when the control is already disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if(!base.IsDisposed)
				{
					if(disposing)
					{
						//Removing delegate handlers
						if(this._ctrlServer.Task != null)
						{
							this._ctrlServer.TaskProgramPointerChanged	-= new Task.PCPChangeHandler(Task_PCPChange);
							this._ctrlServer.TaskMotionPointerChanged	-= new Task.MotionPointerChangeHandler(Task_MotionPointerChange);
							this._ctrlServer.TaskProgramChanged			-= new Task.ProgramChangeHandler(Task_ProgramChange);
						}
	
						//Disposing server obj
						this._ctrlServer.Dispose();
						this._brush.Dispose();
					}

					base.Dispose(disposing);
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
		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// Initializes the server, loads the service-routine names from configuration and adds one
		/// _ppTasks entry per task. A second call would add existing keys, which Hashtable.Add
		/// rejects with an exception.
		/// </summary>
		public void Init()
		{
			try
			{
				#region Init controller server

				this._ctrlServer.Init();

				using(ObjectBrowser ob = new ObjectBrowser())
				{
					ob.GetChildren(DclBase.ControllerUrl + "/CONFIG/MMC/MMC_SERV_ROUT_STRUCT", out this._serviceRoutines);
					if(this._serviceRoutines == null)
					{
						// An empty array instead of null lets GetContext loop over the list
						// without a null check.
						this._serviceRoutines = new RobObjectInfo[0];
					}
				}
				foreach(TaskInfo taskInfo in this._ctrlServer.Rapid.Tasks)
				{
					this._ppTasks.Add(taskInfo.Name, null);
				}
				#endregion Init controller server
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Init", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Init", ex);
			}
		}

		/// <summary>
		/// True only when the selected motion-pointer range is in the loaded, writable and viewable
		/// module, and lies fully inside the visible rows. In ContIdle state the range must also
		/// exactly match one position from GetAllModPossible. In any other state the module must
		/// report ModPos objects inside the range.
		/// </summary>
		public bool CheckModPos()
		{
			bool retVal	= false;
			try
			{
				if(this._selText != null && this._ctrlServer.Module != null)
				{
					ModuleInfo	modInfo	= this._ctrlServer.Module.Info;
					ModuleInfo	selInfo	= this._selText.ModuleInfo;

					if(modInfo.Url == selInfo.Url && (!selInfo.IsReadOnly && !selInfo.IsEncoded && !selInfo.IsViewOnly) && this._selText.StartRow >= this.TopMostRow && this._selText.EndRow < this.TopMostRow + this.NoOfEditorRows)
					{
						if(this._ctrlServer.Task.MotionPointerState == TaskMotionState.ContIdle)
						{
							PositionCollection posColl = this._ctrlServer.Rapid.GetAllModPossible();
							foreach(TextPos tp in posColl)
							{
								if(tp.StartRow == this._selText.StartRow && tp.StartColumn == this._selText.StartColumn && tp.EndRow == this._selText.EndRow && tp.EndColumn == this._selText.EndColumn)
								{
									retVal = true;
									break;
								}
							}
						}
						else
						{
							if(this._ctrlServer.Module.ContainsModPosObjects(this._selText))
							{
								retVal = true;
							}
						}
					}
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "CheckModPos", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "CheckModPos", ex);
			}

			return retVal;
		}
		
		/// <summary>
		/// Hides only the marker; _programPointer is kept, so a later SetProgramPointer draws it
		/// again.
		/// </summary>
		public void HideProgramPointer()
		{
			try
			{
				this.SetProgramPointer(-1);
				this.Invalidate();
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "HideProgramPointer", ex);
			}
		}

		/// <summary>
		/// Clearing _selText as well makes CheckModPos return false until the motion pointer is
		/// selected again.
		/// </summary>
		public void HideMotionPointer()
		{
			try
			{
				this._selText = null;
				this.SetMotionPointer(-1);
				this.Invalidate();
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "HideMotionPointer", ex);
			}
		}

		/// <summary>
		/// Drops both pointers and loads empty text at row 1 with a row count of 0. UpdateMP then
		/// clears the motion-pointer selection and refreshes the parent.
		/// </summary>
		public void Clear()
		{
			try
			{
				this._motionPointer		= null;
				this._programPointer	= null;

				this.SetText(string.Empty, 1, 0, false);
				this.UpdateMP(true);
				this.Invalidate();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Clear", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Clear", ex);
			}
		}

		/// <summary>
		/// Switching to a different task detaches the server and empties the view first. While the
		/// parent is updating its panel, only the motion pointer and UI are refreshed. Otherwise
		/// the new task is attached and its pointers fetched and shown.
		/// </summary>
		public void ShowTask(TaskInfo newTask)
		{
			try
			{
				if(this._ctrlServer.Task != null && this._ctrlServer.Task.Info.Url != newTask.Url)
				{
					this._ctrlServer.SetTask(null);
					this.Clear();
				}

				if(this._parent._ctrlState == StateType.UpdatingPanel)
				{
					this.UpdateMP(true);
				}
				else if(newTask != null)
				{
					this._ctrlServer.SetTask(newTask);
					this._programPointer =this.GetProgramPointer();
					this._motionPointer	= this.GetMotionPointer();
					this.ShowText(this.FollowMP ? this._motionPointer : this._programPointer, true);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ShowTask", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ShowTask", ex);
			}
		}

		/// <summary>
		/// On connect the server starts watching, unless the parent is updating its panel. If no
		/// program pointer is known, ShowText with null empties the view. On disconnect the server
		/// is put to sleep.
		/// </summary>
		public void ConnectPointers(bool connect)
		{
			try
			{
				if(connect)
				{
					// A pending update with no program pointer on the controller means the shown
					// text is stale, so it is cleared first.
					if(this._ctrlServer.UpdatedNeeded && this.GetProgramPointer() == null)
					{
						this.Clear();
					}
					if(this._parent._ctrlState != StateType.UpdatingPanel)
					{
						this._ctrlServer.Watch();
						if(this._programPointer == null)
						{
							this.ShowText(this._programPointer, true);
						}
					}
				}
				else
				{
					this._ctrlServer.Sleep();
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ConnectPointers", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ConnectPointers", ex);
			}
		}

		/// <summary>
		/// Drops the motion pointer, redisplays the program pointer, and only then sets
		/// _movedToMain, so the flag affects the next ShowText and not this one.
		/// </summary>
		public void MoveToMain()
		{
			try
			{
				this._motionPointer = null;
				this.SetMotionPointer();
				this.ShowText(this._programPointer, true);
				this._movedToMain = true;
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "MoveToMain", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "MoveToMain", ex);
			}
		}
		
		/// <summary>
		/// true follows the program pointer and false the motion pointer; the pointers are
		/// refetched and shown immediately.
		/// </summary>
		public void FindPointer(bool programPointer)
		{
			try
			{
				this.FollowMP = !programPointer;
				Update_Pointers();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "FindPointer", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "FindPointer", ex);
			}
		}

		/// <summary>
		/// Falls back to AUTO when there is no server or when a routed exception does not
		/// propagate.
		/// </summary>
		public OperatingModeType GetOperatingMode()
		{
			try
			{
				if(this._ctrlServer != null)
				{
					return this._ctrlServer.Controller.OperatingMode;
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "GetOperatingMode", ex);
			}
			catch(System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "GetOperatingMode", ex);
			}

			return OperatingModeType.AUTO;
		}
		#endregion Public Methods

		#region Private Types

		/// <summary>
		/// Snapshot of a pointer: its text range, routine, the routine's module and its execution
		/// type. A motion pointer is always typed Both, and the TextPos constructor leaves the type
		/// at its default.
		/// </summary>
		internal class PointerEx
		{
			#region Private Fields

			private TextPos		_position;
			private RoutineInfo	_rInfo;
			private ModuleInfo	_mInfo;
			private RobExecutionType _type;

			#endregion

			#region Constructors

			public PointerEx(ProgramPointer pp) : this(pp.Position, pp.Routine)
			{
				this._type		= pp.Type;
			}

			public PointerEx(MotionPointer mp) : this(mp.Position, mp.Routine)
			{
				this._type		= RobExecutionType.Both;
			}

			/// <summary>
			/// The module is read from the routine here, so ri must not be null.
			/// </summary>
			public PointerEx(TextPos tp, RoutineInfo ri)
			{
				_position		= tp;
				_rInfo			= ri;
				_mInfo			= ri.ModuleInfo;
			}

			#endregion

			#region Public Properties

			public TextPos Position
			{
				get	{return this._position;	}
			}
			
			public RoutineInfo RoutineInfo
			{
				get	{return this._rInfo;	}
			}
			
			public ModuleInfo ModuleInfo
			{
				get	{return this._mInfo;	}
			}

			public RobExecutionType Type
			{
				get	{return this._type;		}
			}
		
			#endregion
		}

		#endregion
	}
}
