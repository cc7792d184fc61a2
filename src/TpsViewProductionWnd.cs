/*
 * Shows the program text of the controller's normal tasks, with a tab bar to pick the task and a
 * side panel of buttons. From here the operator can load a program, reset the program pointer to
 * main, modify a position, jump to a pointer or open an editor. The constructor reads access
 * rights and the view-level setting, and these decide which click handlers are wired. Install
 * subscribes to controller events and fills the task tabs, Activate and Deactivate connect the
 * pointers and the execution-status event, and Uninstall detaches the Install subscriptions.
 * Controller events are marshalled onto the UI thread with Invoke and mostly end in UpdateAll_UI,
 * which enables controls from the operating mode and the running state. Operations that change the
 * controller request mastership in AUTO mode and release it in a finally block.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Reflection;

using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Data;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.Dcl.Rapid;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Taf;
using DRAVEVIO.Robotics.Tps.Rapid;
using DRAVEVIO.Robotics.Tps.Settings;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Production
{
	/// <summary>
	/// Rapid production view.
	/// </summary>

	[TacStartPanelInfo("VIEWPROD_TXT_CAPTION", "TpsViewProductionWnd.dll",
		 "DRAVEVIO.Robotics.Tps.Production.TpsViewProductionWnd", ImagePath = "tpu-Production32.png")]
	[Tac(TacContainerType.AREA, "VIEWPROD_TXT_CAPTION", "tpu-Production16.png")]

	public class TpsViewProductionWnd : GTPUMasterDialog, IDisposable, ITacSetup, ITacActivation
	{
		#region Fields

		/// <summary>
		/// Each grant holds the result of a rights check in the constructor. Null means the right
		/// is lacking; the view-level setting then decides whether the control shows an
		/// access-denied message or has its text blanked.
		/// </summary>
		private Grant _grantLOAD = null;
		private Grant _grantEXEC = null;
		private Grant _grantMOD = null;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem _miFileLoad;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem _miMovePPToMain;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _btOpenEditor;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _btModPos;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _btFindMP;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.Button _btFindPP;
		private DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem _miSpecial;
		/// <summary>
		/// One button per normal task; each button's Tag holds a Task created in ListTasks, and
		/// Dispose disposes it.
		/// </summary>
		private TpsCtrlToolBar _tbTasks;
		/// <summary>
		/// Besides showing the code, this text box exposes _ctrlServer, through which every
		/// controller call in this window is made, so it must exist before anything else touches
		/// the controller.
		/// </summary>
		private ProdRapidTextBox _tbRapidCode;
		/// <summary>
		/// Right-hand panel holding the buttons stacked by AddButton. It is visible only while the
		/// special menu item is pressed, and its width is taken from the text box width when shown.
		/// </summary>
		private Panel _pnlSpecial;

		/// <summary>
		/// True while the activation error box is on screen, so repeated Activate failures don't
		/// stack boxes. It is cleared when Activate succeeds or when the box is closed.
		/// </summary>
		private bool activate_message_box = false;
		/// <summary>
		/// The open modify-position dialog, or null. It is closed on Deactivate or when execution
		/// becomes ready, and it is disposed and nulled when its Closed event fires or when opening
		/// it fails.
		/// </summary>
		private TpsCtrlModPos _modPosDialog = null;

		//TAF Reference
		private ITafSite _itafSite = null;
		/// <summary>
		/// Set from the same site object as _itafSite in Install; OpenEditor_Click uses it first
		/// and falls back to _itafSite.
		/// </summary>
		private ITpsViewLaunchServices _tpsLaunchService = null;

		private TpsResourceManager _tpsRM = null;

		/// <summary>
		/// Kept current by Controller_StateChange.
		/// </summary>
		internal StateType _ctrlState;
		/// <summary>
		/// Starts as AUTO until Install and Activate read the real mode. AUTO makes load and reset
		/// operations take mastership and disables the editing controls in UpdateAll_UI.
		/// </summary>
		private OperatingModeType _operatingMode = OperatingModeType.AUTO;

		//Private fields
		internal bool _motionPointerChange;
		/// <summary>
		/// Compared against the IDENTICAL view-level name to decide whether controls lacking a
		/// right stay visible with an access-denied handler.
		/// </summary>
		private string _uasViewLevel = string.Empty;
		/// <summary>
		/// Cached by TitleTextChanged and appended to the caption in UpdateAll_UI.
		/// </summary>
		private string _titleText = string.Empty;

		/// <summary>
		/// Used by _pnlSpecial_Paint and disposed in Dispose.
		/// </summary>
		private Pen _pen;

		private TpsFPSystemSettings _tpsFPSystemSettings;

		//Execution state images
		private Image _imRunningExecState;
		private Image _imStoppedExecState;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public TpsViewProductionWnd()
		{
			try
			{
				//Resource Manager for language
				_tpsRM = new TpsResourceManager();

				//Rapid Multiple Task View.
				IRapidTextBoxSettings rtbSettings = RapidTextBoxSettings.DefaultSettings;
				// The settings are adjusted before the text box is built, because the text box
				// takes them in its constructor.
				rtbSettings.BufferSize = 15;
				rtbSettings.NoTextMessage = _tpsRM.GetString("VIEWPROD_TXT_NONEPP");
				// Built with MainPanel's size, then given a fixed 640x323 bounds that match the
				// 323 height of the task bar and the special panel.
				_tbRapidCode = new ProdRapidTextBox(this, rtbSettings, MainPanel.Size);
				_tbRapidCode.Location = new Point(0, 0);
				_tbRapidCode.Size = new Size(640, 323);
				_tbRapidCode.WaterMarkFlag = DRAVEVIO.Robotics.Tps.Controls.RapidTextBox.WaterMarksFlags.None;
				// Two zoom-out steps give a smaller text size than the default before Init runs.
				_tbRapidCode.ZoomOut();
				_tbRapidCode.ZoomOut();
				_tbRapidCode.Init();

				// The view level must be read before InitializeComponent, which compares
				// _uasViewLevel to choose click handlers.
				_tpsFPSystemSettings = new TpsFPSystemSettings(string.Empty);
				_uasViewLevel = _tpsFPSystemSettings.GetProperty("UASViewLevel", "level");

				// The rights are checked through the text box's controller, so these calls must
				// come after _tbRapidCode is built and before InitializeComponent, which reads the
				// grants.
				_grantEXEC = _tbRapidCode._ctrlServer.Controller.CheckUASRights("UAS_RAPID_EXECUTE");
				_grantLOAD = _tbRapidCode._ctrlServer.Controller.CheckUASRights("UAS_RAPID_LOADPROGRAM");
				_grantMOD = _tbRapidCode._ctrlServer.Controller.CheckUASRights("UAS_RAPID_MODPOS");

				// When the settings file changes, Update_miFileLoad re-reads the view level so the
				// load menu item can change without rebuilding the window.
				TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(Update_miFileLoad), new string[] { "XML_FILE_CHANGED" });

				// InitializeComponent creates the buttons and ABBinit names them; both must run
				// before AddButton places the buttons.
				InitializeComponent();
				ABBinit();

				// The ModPos button is placed only when the right is granted or the view level is
				// IDENTICAL; otherwise it never appears in the panel. The order of the AddButton
				// calls sets the stacking: ModPos at y=2, FindMP at 40, FindPP at 78 and the
				// editor button at 116, or one slot higher each when ModPos is omitted.
				if (_grantMOD == null)
				{
					if (_uasViewLevel.Equals(DRAVEVIO.Robotics.Tps.Controls.UASViewLevelTypes.IDENTICAL.ToString()))
					{
						AddButton(_btModPos);
					}
				}
				else
				{
					AddButton(_btModPos);
				}
				AddButton(_btFindMP);
				AddButton(_btFindPP);
				AddButton(_btOpenEditor);
				// The text box is added after the task bar and the special panel that
				// InitializeComponent put on MainPanel.
				MainPanel.Controls.Add(_tbRapidCode);

				_motionPointerChange = false;
				_pen = new System.Drawing.Pen(System.Drawing.Color.Black);

				// Always last
				Name = "PrdWnd";
			}
			catch (DRAVEVIO.Robotics.Dcl.GeneralException gex)
			{
				// Controller exceptions are rethrown through the helper; any other exception is
				// wrapped by GenerateException.
				DRAVEVIO.Robotics.Dcl.ExceptionHelp.ReThrowException(this, "TpsViewProduction", gex);
			}
			catch (System.Exception ex)
			{
				DRAVEVIO.Robotics.Dcl.ExceptionHelp.GenerateException(this, "TpsViewProduction", ex);
			}
		}

		/// <summary>
		/// Initialize designer code
		/// </summary>
		private void InitializeComponent()
		{
			_miFileLoad = new DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem();
			_miMovePPToMain = new DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem();
			_btOpenEditor = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
			_btModPos = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
			_btFindMP = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
			_btFindPP = new DRAVEVIO.Robotics.Tps.Windows.Forms.Button();
			_miSpecial = new DRAVEVIO.Robotics.Tps.Windows.Forms.MenuItem();
			this._tbTasks = new DRAVEVIO.Robotics.Tps.Controls.TpsCtrlToolBar();
			this._pnlSpecial = new System.Windows.Forms.Panel();

			// 
			// TpsViewProductionWnd
			// 
			_miFileLoad.Text = _tpsRM.GetString("VIEWRCO_TXT_CMDADDEPRG");
			_miFileLoad.Enabled = false;
			if (_grantLOAD == null)
			{
				if (_uasViewLevel.Equals(DRAVEVIO.Robotics.Tps.Controls.UASViewLevelTypes.IDENTICAL.ToString()))
				{
					_miFileLoad.Click += new System.EventHandler(this.uas_ProgramLoad_Click);
				}
				else
				{
					_miFileLoad.Text = "";
				}
			}
			else
			{
				_miFileLoad.Click += new System.EventHandler(this.ProgramLoad_Click);
			}

			_miMovePPToMain.Text = _tpsRM.GetString("VIEWRCO_TXT_PICKLCMDPPMAIN");
			_miMovePPToMain.Enabled = false;
			if (_grantEXEC == null)
			{
				if (_uasViewLevel.Equals(DRAVEVIO.Robotics.Tps.Controls.UASViewLevelTypes.IDENTICAL.ToString()))
				{
					_miMovePPToMain.Click += new System.EventHandler(this.uas_MovePPToMain_Click);
				}
				else
				{
					_miMovePPToMain.Text = "";
				}
			}
			else
			{
				_miMovePPToMain.Click += new System.EventHandler(this.MovePPToMain_Click);
			}

			_btModPos.Text = _tpsRM.GetString("VIEWRCO_TXT_CMDMODPOS");
			_btModPos.TextAlign = ContentAlignmentDRAVEVIO.MiddleCenter;
			if (_grantMOD == null)
			{
				if (_uasViewLevel.Equals(DRAVEVIO.Robotics.Tps.Controls.UASViewLevelTypes.IDENTICAL.ToString()))
				{
					_btModPos.Click += new System.EventHandler(this.uas_ModPos_Click);
				}
			}
			else
			{
				_btModPos.Click += new System.EventHandler(this.ModPos_Click);
			}

			this._btFindMP.Text = _tpsRM.GetString("VIEWPROD_TXT_MP");
			this._btFindMP.Click += new System.EventHandler(this._btFindPointer_Click);
			this._btFindMP.TextAlign = ContentAlignmentDRAVEVIO.MiddleCenter;

			this._btFindPP.Text = _tpsRM.GetString("VIEWPROD_TXT_PP");
			this._btFindPP.Click += new System.EventHandler(this._btFindPointer_Click);
			this._btFindPP.TextAlign = ContentAlignmentDRAVEVIO.MiddleCenter;

			_btOpenEditor.Text = _tpsRM.GetString("VIEWPROD_TXT_CMDEDITPRG");
			_btOpenEditor.Click += new System.EventHandler(this.OpenEditor_Click);
			_btOpenEditor.TextAlign = ContentAlignmentDRAVEVIO.MiddleCenter;

			this._tbTasks.Size = new System.Drawing.Size(135, 323);

			this._pnlSpecial.Location = new System.Drawing.Point(500, 0);
			this._pnlSpecial.Size = new System.Drawing.Size(140, 323);
			this._pnlSpecial.BackColor = System.Drawing.Color.Snow;
			this._pnlSpecial.Paint += new System.Windows.Forms.PaintEventHandler(this._pnlSpecial_Paint);
			this._pnlSpecial.Visible = false;

			this._miSpecial.Text = _tpsRM.GetString("VIEWRCO_TXT_CMDDEBUG");
			this._miSpecial.DockToRight = true;
			this._miSpecial.Toggle = true;
			this._miSpecial.Click += new System.EventHandler(this._miSpecial_Click);

			this.MainPanel.Controls.Add(this._tbTasks);
			this.MainPanel.Controls.Add(this._pnlSpecial);

			this.Menu = new DRAVEVIO.Robotics.Tps.Windows.Forms.MainMenu();
			this.Menu.MenuItems.Add(this._miFileLoad);
			this.Menu.MenuItems.Add(this._miMovePPToMain);
			this.Menu.MenuItems.Add(this._miSpecial);

			this.Icon = _tpsRM.GetImage("tpu-Production16.png");
			this.Text = _tpsRM.GetString("VIEWPROD_TXT_CAPTION");
		}

		/// <summary>
		/// Initializes all DRAVEVIO extended properties
		/// </summary>
		private void ABBinit()
		{
			// These names identify the buttons independently of their localized text.
			this._btFindMP.Name = "PrdWndFindMPBtn";
			this._btFindPP.Name = "PrdWndFindPPBtn";
			this._btModPos.Name = "PrdWndModPosBtn";
			this._btOpenEditor.Name = "PrdWndEditBtn";
		}

		/// <summary>
		/// Adds a button to the forms flow panel.
		/// </summary>
		/// <param name="bt">The button.</param>
		private void AddButton(Windows.Forms.Button bt)
		{
			try
			{
				// Buttons are stacked vertically in call order, 2 pixels apart, at x=5 inside the
				// panel.
				int spacing = 2;

				int loc = spacing;
				if (this._pnlSpecial.Controls.Count > 0)
				{
					// The last control's Bottom plus spacing gives the next top. Example: the
					// first button at 2 with height 36 ends at 38, so the second goes to 40 and
					// the third to 78.
					loc = this._pnlSpecial.Controls[_pnlSpecial.Controls.Count - 1].Bottom + spacing;
				}
				bt.Location = new Point(5, loc);
				bt.Size = new Size(130, 36);
				bt.Font = Windows.Forms.TpsFont.Font10b;

				this._pnlSpecial.Controls.Add(bt);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "AddButton", ex);
			}
		}

		/// <summary>
		/// Requests MASTERSHIP for the controller.
		/// </summary>
		/// <returns></returns>
		private bool RequestMasterShip()
		{
			// Returns true only when mastership was granted. A refused request shows a message and
			// returns false, so callers release mastership only after a true result.
			string message;
			try
			{
				_tbRapidCode._ctrlServer.Controller.RequestMaster(MastershipResource.System);
				return true;
			}
			catch (GeneralException)
			{
				// A controller exception here is taken to mean mastership could not be obtained,
				// and the user is told so.
				message = _tpsRM.GetString("VIEWRCO_TXT_MASTERSHIPERROR");
				Windows.Forms.GTPUMessageBox.Show(this, null, message);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "RequestMasterShip", ex);
			}
			// Reached only after one of the catch blocks ran.
			return false;
		}

		/// <summary>
		/// Releases the MASTERSHIP if not exception occured in RequestMasterShip().
		/// The release is done in the method that calls RequestMasterShip() in a finally block.
		/// </summary>
		private void ReleaseMastership()
		{
			try
			{
				// Callers invoke this from finally blocks, guarded by their own flag that records
				// a successful request.
				_tbRapidCode._ctrlServer.Controller.ReleaseMaster(MastershipResource.System);
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "ReleaseMastership", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ReleaseMastership", ex);
			}
		}

		/// <summary>
		/// Sets PP to main.
		/// </summary>
		/// <param name="feedback">True gives feedback to the user -
		///     False gives no feedback to the user</param>
		private void MovePPToMain(bool feedback)
		{
			// The feedback flag travels in the sender slot because Invoke needs an EventHandler;
			// MovePPToMain_UI casts sender back to bool.
			try
			{
				// Moved to main UI thread to prevent cross thread problems.
				this.Invoke(new EventHandler(this.MovePPToMain_UI), new object[] { feedback, EventArgs.Empty });

			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "MovePPToMain", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "MovePPToMain", ex);
			}
		}

		/// <summary>
		/// Lists all tasks in the sytem.
		/// </summary>
		private void ListTasks()
		{
			try
			{
				// Get execution state status icons
				if (_imRunningExecState == null)
				{
					_imRunningExecState = _tpsRM.GetImage("InstantRun.png");
				}
				if (_imStoppedExecState == null)
				{
					_imStoppedExecState = _tpsRM.GetImage("InstantStop.png");
				}

				Task task = null;
				TpsCtrlToolBarButton button;
				ExecutionState executionState;

				// A Task object is made per task info. Non-normal tasks are disposed at once
				// because no button keeps them.
				foreach (TaskInfo info in _tbRapidCode._ctrlServer.Rapid.Tasks)
				{
					task = new Task(info);
					if (task.Type == TaskType.NORMAL)
					{
						button = new TpsCtrlToolBarButton();
						button.BackColor = Color.White;
						// The button owns the task through Tag; ChangeActiveTask, MovePPToMain_UI,
						// UpdateTabUI and Dispose all read it back from here.
						button.Tag = task;
						executionState = task.ExecutionState;
						if (executionState == ExecutionState.Running)
						{
							button.DescriptionImage = _imRunningExecState;
						}
						else if (executionState == ExecutionState.Stopped)
						{
							button.DescriptionImage = _imStoppedExecState;
						}
						else
						{
							button.DescriptionImage = null;
						}
						button.Text = task.Name;
						// Buttons are keyed by task name, which UpdateTabUI uses to find a button
						// from an execution-state event.
						_tbTasks.Buttons.Add(task.Name, button);
					}
					else
					{
						task.Dispose();
					}
				}

				// With zero or one normal task the tab bar is hidden, the text box spans MainPanel
				// and ItemSelected is not wired. With two or more tasks and a 640-wide panel, the
				// text box becomes 505 wide starting at x=135.
				if (_tbTasks.Buttons.Count <= 1)
				{
					_tbRapidCode.Width = MainPanel.Width;
					_tbRapidCode.Left = 0;
					_tbTasks.Visible = false;
					if (_tbTasks.SelectedItem != null)
					{
						_tbTasks.SelectedItem.Pushed = true;
					}
				}
				else
				{
					_tbRapidCode.Width = MainPanel.Width - _tbTasks.Width;
					_tbRapidCode.Left = _tbTasks.Width;
					_tbTasks.ItemSelected += new System.EventHandler(this.TaskButton_Click);
				}

				if (_tbTasks.Buttons.Count > 0)
				{
					// Preselects the first task; Install then shows it through ChangeActiveTask.
					_tbTasks.SelectedItem = _tbTasks.Buttons[0] as TpsCtrlToolBarButton;
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "ListTasks", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ListTasks", ex);
			}
		}

		/// <summary>
		/// Changes task for the view and the tab.
		/// </summary>
		/// 
		/// <param name="newActiveTask">The new task</param>
		private void ChangeActiveTask(Task newActiveTask)
		{
			try
			{
				// The check compares names because each Task here is a separate instance. It skips
				// reloading the text when the same task is picked again, but switches when no task
				// is shown yet.
				if (_tbRapidCode._ctrlServer.Task == null || _tbRapidCode._ctrlServer.Task.Name != newActiveTask.Name)
				{
					_tbRapidCode.ShowTask(newActiveTask.Info);
					// Passing null args makes UpdateAll_UI read the running state from the server
					// for the newly shown task.
					UpdateAll(null, null);
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "ChangeActiveTask", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ChangeActiveTask", ex);
			}
		}

		#endregion

		#region Buttons events

		/// <summary>
		/// Show message on pressing the lacking right button.
		/// </summary>
		private void uas_ProgramLoad_Click(object sender, EventArgs e)
		{
			try
			{
				// Wired instead of the real load handler when the load right is lacking but the
				// view level keeps the item visible.
				Windows.Forms.GTPUMessageBox.Show(this, null,
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"),
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"),
				MessageBoxIcon.Asterisk,
				MessageBoxButtons.OK);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "uas_ProgramLoad_Click", ex);
			}
		}

		/// <summary>
		/// Starts RTFD dialog for load program.
		/// </summary>
		private void ProgramLoad_Click(object sender, EventArgs e)
		{
			try
			{
				// If the task already holds a program, the user confirms replacing it and
				// Warning_ProgramLoad runs as the box's callback. Otherwise that callback is
				// called directly with a synthesized Yes, so both paths share one entry point.
				if (_tbRapidCode._ctrlServer.Task.ProgramExist)
				{
					string message = _tpsRM.GetString("VIEWPROD_TXT_WARNLOADPRG");
					message = string.Format(message,
						_tbRapidCode._ctrlServer.Task.Name);
					Windows.Forms.GTPUMessageBox.Show(this,
						new MessageBoxEventHandler(Warning_ProgramLoad),
						message,
						_tpsRM.GetString("VIEWRCO_TXT_ERRLOADPRGCAPTION"),
						MessageBoxIcon.Warning,
						MessageBoxButtons.YesNo);
				}
				else
				{
					Warning_ProgramLoad(null, new MessageBoxEventArgs(DialogResult.Yes, _tpsRM.GetString("COMMON_TXT_YES")));
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "ProgramLoad_Click", ex);
			}
		}

		/// <summary>
		/// Loads program from RTFD dialog for load program.
		/// </summary>
		private void Warning_ProgramLoad(object sender, MessageBoxEventArgs e)
		{
			try
			{
				if (e.DialogResult == DialogResult.Yes)
				{
					// The file dialog is not modal here; the loading work continues in
					// LoadProgram_FileDialog_Closed once it closes.
					GTPUOpenFileDialog fDialog = new GTPUOpenFileDialog();
					fDialog.AddExtension = false;
					fDialog.DefaultExt = ".pgf";
					fDialog.Filter = _tpsRM.GetString("COMMON_TXT_FDLFILTERPRG");
					fDialog.FilterIndex = 0;
					fDialog.Closed += new EventHandler(LoadProgram_FileDialog_Closed);
					// The start folder is the last used program location, falling back to the home
					// directory when that is null or empty.
					string testPath = TpsRapidFileManager.ProgramSaveLocation();

					if (testPath != null && testPath != string.Empty)
					{
						fDialog.InitialDirectory = testPath;
					}
					else
					{
						fDialog.InitialDirectory = TpsRapidFileManager.HomeDirectoryPath;
					}

					fDialog.ShowMe(this);
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Warning_ProgramLoad", ex);
			}
		}

		/// <summary>
		/// Closed handler for the dialog that specifies what program
		/// (.pgf file) to load in the current task.
		/// </summary>
		/// <param name="sender">The RTFD dialog</param>
		/// <param name="e"></param>
		private void LoadProgram_FileDialog_Closed(object sender, EventArgs e)
		{
			try
			{
				GTPUOpenFileDialog fDialog = (GTPUOpenFileDialog)sender;
				// The file name is read before the dialog is disposed.
				string path = fDialog.FileName;
				fDialog.Dispose();
				if (fDialog.DialogResult == DialogResult.OK)
				{
					bool masterhipRequested = false;

					// In AUTO mode loading needs mastership; if the request is refused the method
					// returns without loading and without anything to release.
					if (_operatingMode == OperatingModeType.AUTO)
					{
						if (!RequestMasterShip())
						{
							return;
						}
						else
						{
							masterhipRequested = true;
						}
					}

					// Everything up to and including the last '/' is kept as the folder to
					// remember. Example: "/home/prog/main.pgf" gives ind 11 and originalDirectory
					// "/home/prog/"; a name without '/' gives an empty folder.
					int ind = path.LastIndexOf('/') + 1;		// fd bug work around: '/'
					string originalDirectory = path.Substring(0, ind);

					// This flag is set for the duration of the load and cleared after the finally
					// block.
					_tbRapidCode._loadInternal = true;
					// Attached before loading; _task_BuildStatus removes itself on its first call,
					// so each load adds one subscription that fires once.
					_tbRapidCode._ctrlServer.Task.BuildStatus += new EventHandler(_task_BuildStatus);

					DRAVEVIO.Robotics.Tps.Controls.TpsCtrlProgressDialog dialog = new DRAVEVIO.Robotics.Tps.Controls.TpsCtrlProgressDialog();
					try
					{
						BuildStatusType buildStatus = BuildStatusType.Ok;

						System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
						dialog.Caption = _tpsRM.GetString("VIEWRCO_TXT_LOADPRGCAPTION");
						dialog.MessageText = _tpsRM.GetString("VIEWRCO_TXT_LOADPRGPROGRESS");

						dialog.ShowMe(this);

						// The extension is matched case-insensitively: ".pgf" is loaded in REPLACE
						// mode, ".prg" goes through the S4 loader, and any other extension throws.
						if (path.ToLower().EndsWith(".pgf"))
						{
							buildStatus = _tbRapidCode._ctrlServer.Task.LoadProgram(path, LoadMode.REPLACE, true);
						}
						else if (path.ToLower().EndsWith(".prg"))
						{
							buildStatus = _tbRapidCode._ctrlServer.Task.LoadS4Program(path);
						}
						else
						{
							throw new InternalException("Invalid type of program.", "LoadProgram", this.GetType().ToString(), null, InternalException.ProblemReason.INTERNAL);
						}

						// An aborted build and a failed pointer setting are both reported, yet the
						// folder is still remembered below because the file itself was read.
						if (buildStatus == BuildStatusType.Aborted)
						{
							Windows.Forms.GTPUMessageBox.Show(this,
								null,
								_tpsRM.GetString("VIEWRCO_TXT_SYNTAXERRPRG"),
								_tpsRM.GetString("VIEWRCO_TXT_ERRLOADPRGCAPTION"),
								MessageBoxIcon.Exclamation,
								MessageBoxButtons.OK);
						}
						if (buildStatus == BuildStatusType.ProgrammedStarted)
						{
							Windows.Forms.GTPUMessageBox.Show(this,
								null,
								_tpsRM.GetString("VIEWPROD_TXT_MSG_PPFAILED"),
								_tpsRM.GetString("VIEWRCO_TXT_ERRLOADPRGCAPTION"),
								MessageBoxIcon.Exclamation,
								MessageBoxButtons.OK);
						}

						//Save the used directory.
						TpsRapidFileManager.ProgramSavedAt(originalDirectory);

						// The folder just recorded is persisted together with the other used
						// paths.
						TpsRapidFileManager.StoreUsedPaths();
					}
					catch (GeneralException gex)
					{
						// A controller error during loading is traced, then shown to the user with
						// the file path.
						NetTrace.Write("[{0}] Exception: {1}\n", this, gex);
						NetTrace.Write("- Message: {0}\n", gex.Message);
						Windows.Forms.GTPUMessageBox.Show(this,
							null,
							string.Format(_tpsRM.GetString("VIEWRCO_TXT_ERRLOADPRG"), path),
							_tpsRM.GetString("VIEWRCO_TXT_ERRLOADPRGCAPTION"),
							MessageBoxIcon.Error,
							MessageBoxButtons.OK);
					}
					finally
					{
						// The progress dialog is closed, the cursor restored and mastership
						// released whether or not loading threw. Mastership is released only when
						// this method took it.
						dialog.OperationFinished();
						dialog.DisposeDialog();
						System.Windows.Forms.Cursor.Current = Cursors.Default;
						if(masterhipRequested)
						{
							ReleaseMastership();
						}
					}
					_tbRapidCode._loadInternal = false;
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "LoadProgram_FileDialog_Closed", ex);
			}
		}

		/// <summary>
		/// BuildStatus handler for Task. (Load Program)
		/// Informs the user if a programpointer can not be set.
		/// </summary>
		/// 
		/// <param name="sender">Task</param>
		/// <param name="e"></param>
		private void _task_BuildStatus(object sender, System.EventArgs e)
		{
			// Tracks whether this handler took mastership, so the finally block releases only what
			// it took.
			bool masterhipRequested = false;

			try
			{
				// Unsubscribes first so the handler runs once per load, matching the single
				// subscription made before loading.
				_tbRapidCode._ctrlServer.Task.BuildStatus -= new EventHandler(_task_BuildStatus);

				try
				{
					// In AUTO mode mastership is taken here and given back in the finally block.
					if (_operatingMode == OperatingModeType.AUTO)
					{
						if (!RequestMasterShip())
						{
							return;
						}
						else
						{
							masterhipRequested = true;
						}
					}
				}
				catch (GeneralException gex)
				{
					// One specific controller result code is ignored silently; other controller
					// errors are reported through HandleException.
					if (gex.HResult != -1073442803)
					{
						ExceptionHelp.HandleException(this, "_task_BuildStatus ResetPCP", gex);
					}
				}
				catch (System.Exception ex)
				{
					ExceptionHelp.HandleException(this, "_task_BuildStatus ResetPCP", ex);
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "_task_BuildStatus", ex);
			}
			finally
			{
				if (masterhipRequested)
				{
					ReleaseMastership();
				}
			}
		}

		/// <summary>
		/// Show message on pressing the lacking right button.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void uas_MovePPToMain_Click(object sender, EventArgs e)
		{
			try
			{
				Windows.Forms.GTPUMessageBox.Show(this, null,
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"),
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"),
				MessageBoxIcon.Asterisk,
				MessageBoxButtons.OK);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "uas_MovePPToMain_Click", ex);
			}
		}
		private void MovePPToMain_Click(object sender, EventArgs e)
		{
			try
			{
				string message;
				// More than one task tab means the reset affects every task, so a different
				// warning text is chosen.
				if (_tbTasks.Buttons.Count > 1)
				{
					message = _tpsRM.GetString("VIEWPROD_TXT_WARNRESETPPALL");
				}
				else
				{
					message = _tpsRM.GetString("VIEWPROD_TXT_WARNRESETPP");
				}

				// The reset runs only from the Yes callback, Warning_MovePPToMain_Click.
				GTPUMessageBox.Show(this,
										new MessageBoxEventHandler(Warning_MovePPToMain_Click),
										message,
										_tpsRM.GetString("VIEWPROD_TXT_RESETPCPCAPTION"),
										MessageBoxIcon.Warning,
										MessageBoxButtons.YesNo);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "MovePPToMain_Click", ex);
			}
		}

		/// <summary>
		/// Moves the programpointer to Main.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Warning_MovePPToMain_Click(object sender, MessageBoxEventArgs e)
		{
			try
			{
				if (e.DialogResult == DialogResult.Yes)
				{
					// The text box moves its view to main first, then the controller reset runs on
					// the UI thread with user feedback enabled.
					_tbRapidCode.MoveToMain();

					MovePPToMain(true);
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Warning_MovePPToMain_Click", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Warning_MovePPToMain_Click", ex);
			}
		}

		/// <summary>
		/// Sets PP to main. Gives feedback to the user.
		/// </summary>
		private void MovePPToMain_UI(object sender, System.EventArgs e)
		{
			bool masterhipRequested = false;
			// The flag comes from MovePPToMain, which passes it in the sender slot.
			bool feedback = (bool)sender;

			try
			{
				System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
				Task task;
				//Check if they are executing

				foreach (TpsCtrlToolBarButton button in _tbTasks.Buttons)
				{
					// The reset is refused if any listed task is running; with feedback off the
					// refusal is silent. Every button's Tag must hold a Task here.
					task = button.Tag as Task;
					if (task.ExecutionState == ExecutionState.Running)
					{
						if (feedback)
						{
							Windows.Forms.GTPUMessageBox.Show(this,
								null,
								_tpsRM.GetString("VIEWPROD_TXT_TASKEXECUTING"),
								_tpsRM.GetString("VIEWPROD_TXT_RESETPCPCAPTION"),
								MessageBoxIcon.Error,
								MessageBoxButtons.OK);
						}
						return;
					}
				}
				// In AUTO mode the reset needs mastership; a refused request returns before
				// touching the controller.
				if (_operatingMode == OperatingModeType.AUTO)
				{
					if (!RequestMasterShip())
					{
						return;
					}
					else
					{
						masterhipRequested = true;
					}
				}

				// If the server has no Rapid object, a temporary one performs the reset and is
				// disposed right away.
				if (_tbRapidCode._ctrlServer.Rapid == null)
				{
					DRAVEVIO.Robotics.Dcl.Rapid.Rapid tRapidServer = new DRAVEVIO.Robotics.Dcl.Rapid.Rapid();
					try
					{
						tRapidServer.ResetPCP();
					}
					finally
					{
						if (tRapidServer != null)
						{
							tRapidServer.Dispose();
						}
					}
				}
				else
				{
					_tbRapidCode._ctrlServer.Rapid.ResetPCP();
				}
			}
			catch (GeneralException gex)
			{
				// One specific result code is shown to the user as a program-pointer error; other
				// controller errors are rethrown.
				if (gex.HResult == -1073442809)
				{
					Windows.Forms.GTPUMessageBox.Show(this,
								null,
								_tpsRM.GetString("VIEWPROD_TXT_ERRPP"),
								_tpsRM.GetString("VIEWPROD_TXT_ERRPPCAPTION"),
								MessageBoxIcon.Error,
								MessageBoxButtons.OK);
				}
				else
				{
					ExceptionHelp.ReThrowException(this, "MovePPToMain_UI", gex);
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "MovePPToMain_UI", ex);
			}
			finally
			{
				// Mastership is released only if this call obtained it, then the cursor is
				// restored.
				if (masterhipRequested)
				{
					ReleaseMastership();
				}
				System.Windows.Forms.Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Opens an external editor to edit the rapid program.
		/// </summary>
		private void OpenEditor_Click(object sender, EventArgs e)
		{
			try
			{
				bool success = false;

				// The program pointer supplies the task, module and row, so the editor can open at
				// the current line.
				ProdRapidTextBox.PointerEx pp = _tbRapidCode.GetProgramPointer();

				try
				{
					RapidEditorInitData initData = null;
					if (pp != null)
					{
						initData = new RapidEditorInitData(pp.ModuleInfo.TaskInfo.Name, pp.ModuleInfo.Name, pp.Position.StartRow);
						// The standard launch service is tried first; it is skipped when there is
						// no program pointer.
						success = _tpsLaunchService.LaunchView(FpStandardView.RapidEditor, initData, true, out sender);
					}
					if (!success)
					{
						// Fallback: the editor view is launched by assembly and class name with
						// the same init data, which is null when no pointer exists.
						TacLaunchInfo info = new TacLaunchInfo("TpsViewRapid.dll", "DRAVEVIO.Robotics.Tps.Controls.TpsViewRapid", "", true, initData);
						TacContainerContext context;
						success = _itafSite.LaunchTPAppControl(ref info, out context);
					}
				}
				catch (System.Exception ex)
				{
					// Launch errors are reported here and success stays false, so the user also
					// gets the edit-error box below.
					ExceptionHelp.HandleException(this, "OpenEditor_Click", ex);
				}
				if (!success)
				{
					string message = _tpsRM.GetString("VIEWPROD_TXT_EDITPROGERROR");
					string caption = _tpsRM.GetString("VIEWPROD_TXT_EDITPROGCAPTION");
					GTPUMessageBox.Show(this, null, message, caption, MessageBoxIcon.Error, MessageBoxButtons.OK);
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "OpenEditor_Click", ex);
			}
		}

		/// <summary>
		/// Show message on pressing the lacking right button.
		/// </summary>
		private void uas_ModPos_Click(object sender, EventArgs e)
		{
			try
			{
				Windows.Forms.GTPUMessageBox.Show(this, null,
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIEDMSG"),
				_tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"),
				MessageBoxIcon.Asterisk,
				MessageBoxButtons.OK);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "uas_ModPos_Click", ex);
			}
		}
		/// <summary>
		/// Starts the ModPos TpsCtrlModPos.
		/// </summary>
		private void ModPos_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The dialog is built from the text box's current selection and scoped to that
				// selection's task and module.
				_modPosDialog = new TpsCtrlModPos(_tbRapidCode._selText);
				_modPosDialog.ActiveRapidScope(_tbRapidCode._selText.ModuleInfo.TaskInfo,
					_tbRapidCode._selText.ModuleInfo, null);
				_modPosDialog.ShowCheckMark = false;
				_modPosDialog.Closed += new EventHandler(onModPosDialog_Closed);
				_modPosDialog.ShowMe(this);
			}
			catch (GeneralException gex)
			{
				// On failure the half-made dialog is disposed and the field nulled, so later code
				// sees no open dialog.
				if (_modPosDialog != null)
				{
					_modPosDialog.Dispose();
				}
				_modPosDialog = null;

				DclConsole.WriteLine("[{0}] received exception {1}", this, gex);
				DclConsole.WriteLine("Message: {0}", gex.Message);

				string messageText = _tpsRM.GetString("VIEWRCO_TXT_MPERRORMSG");
				// The message placeholder is filled with an empty string.
				messageText = string.Format(messageText, String.Empty);
				string captionText = _tpsRM.GetString("VIEWRCO_TXT_MPERRORTITLE");
				DRAVEVIO.Robotics.Tps.Windows.Forms.GTPUMessageBox.Show(this, null,
					messageText, captionText, MessageBoxIcon.Error, MessageBoxButtons.OK);
			}
			catch (System.Exception ex)
			{
				if (_modPosDialog != null)
				{
					_modPosDialog.Dispose();
				}
				_modPosDialog = null;
				ExceptionHelp.HandleException(this, "ModPos_Click", ex);
			}
		}

		/// <summary>
		/// Updates ProductionView when the Motion Pointer Dialog has been closed.
		/// </summary>
		private void onModPosDialog_Closed(object sender, System.EventArgs e)
		{
			try
			{
				// FindPointer(true) looks for the program pointer, as with the PP button. It is
				// passed when the text box is not following the motion pointer, and otherwise the
				// motion pointer is found.
				try
				{
					// Find the pointer and scroll to the row of current position. 
					_tbRapidCode.FindPointer(_tbRapidCode.FollowMP == false);
				}
				catch (System.Exception ex)
				{
					ExceptionHelp.HandleException(this, "onModPosDialog_Closed", ex);
				}
			}
			finally
			{
				// The dialog is disposed and the field cleared even if finding the pointer failed.
				if (_modPosDialog != null)
				{
					_modPosDialog.Dispose();
				}
				_modPosDialog = null;
			}
		}

		/// <summary>
		/// ExecutionChanged.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Task_ExecutionChanged(object sender, Task.ExecutionStateArgs e)
		{
			try
			{
				// Passing the event args lets UpdateAll_UI take the running state from the event
				// instead of querying the server.
				UpdateAll(sender, e);

				// When execution is unknown or off and the server reports no program pointer, both
				// pointer marks are removed from the text.
				if (e.ExecutionState == ExecutionState.Unknown || e.ExecutionState == ExecutionState.Off)
				{
					if (_tbRapidCode._ctrlServer.ProgramPointer == null)
					{
						_tbRapidCode.HideProgramPointer();
						_tbRapidCode.HideMotionPointer();
					}
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "ExecutionChanged", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ExecutionChanged", ex);
			}
		}

		/// <summary>
		/// Handles Rapid Excecution Status Changes.
		/// </summary>
		private void RapidExecutionStatusChanged(object sender, DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusArgs args)
		{
			try
			{
				// Marshals the event onto the UI thread; the typed args are passed as EventArgs
				// and cast back in RapidExecutionStatusChangedEx.
				Invoke(new EventHandler(RapidExecutionStatusChangedEx), new object[] { sender, args });
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "RapidExecutionStatusChanged", ex);
			}
		}

		/// <summary>
		/// Captures the new text of the View window.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TitleTextChanged(object sender, EventArgs e)
		{
			// Only cached here; the caption changes on the next UpdateAll_UI.
			_titleText = _tbRapidCode._ctrlServer.TitleText;
		}

		/// <summary>
		/// Handles Rapid Excecution Status Changes.
		/// </summary>
		private void RapidExecutionStatusChangedEx(object sender, EventArgs args)
		{
			try
			{
				DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusArgs exeArgs = args as DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusArgs;

				// The modify-position dialog is closed once execution is ready, whether that comes
				// from the event args or, for other args, from the server's current status.
				if (exeArgs != null && exeArgs.Status == ExecutionStatus.EXECUTION_READY)
				{
					// Items are no longer executing. 
					if (_modPosDialog != null)
					{
						_modPosDialog.CloseDialog();
					}
				}
				else if (_tbRapidCode._ctrlServer != null && _tbRapidCode._ctrlServer.RapidExecutionStatus == ExecutionStatus.EXECUTION_READY)
				{
					if (_modPosDialog != null)
					{
						_modPosDialog.CloseDialog();
					}
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "RapidExecutionStatusChanged", ex);
			}
		}

		/// <summary>
		/// Updates all controls on the form.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UpdateAll(object sender, EventArgs e)
		{
			// Callers on any thread go through Invoke so UpdateAll_UI touches controls only on the
			// UI thread.
			try
			{
				//Moved to main UI thread to prevent cross thread problems.
				this.Invoke(new EventHandler(this.UpdateAll_UI), new object[] { sender, e });
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateAll", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateAll", ex);
			}
		}

		/// <summary>
		/// Updates all controls on the form via main UI thread.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		internal void UpdateAll_UI(object sender, EventArgs e)
		{
			try
			{
				// With no task shown, every action control is disabled; _miSpecial is left as it
				// was.
				if (_tbRapidCode._ctrlServer.Task == null)
				{
					_miFileLoad.Enabled = false;
					_miMovePPToMain.Enabled = false;
					_btOpenEditor.Enabled = false;
					_btModPos.Enabled = false;
					_btFindMP.Enabled = false;
					_btFindPP.Enabled = false;
				}
				else
				{
					bool running;
					// Null or empty args mean the running state is read from the server. Task
					// execution args supply it directly, and other args, such as operating-mode
					// args, fall back to the server.
					if (e == null || e == System.EventArgs.Empty)
					{
						running = _tbRapidCode._ctrlServer.TaskExecutionState == ExecutionState.Running;
					}
					else
					{
						Task.ExecutionStateArgs args = e as Task.ExecutionStateArgs;
						if (args != null )
						{
							running =  args.ExecutionState == ExecutionState.Running;
						}
						else
						{
							running = _tbRapidCode._ctrlServer.TaskExecutionState == ExecutionState.Running;
						}
					}

					// The caption is refreshed unless a motion-pointer change is in progress while
					// running.
					if (!_motionPointerChange || !running)
					{
						this.Text = _tpsRM.GetString ("VIEWPROD_TXT_CAPTION") + " : " + _titleText;
					}

					// In AUTO only loading and the reset can be enabled, and both need the task to
					// be stopped. If the special panel is open, the item is unpressed and its
					// click handler rerun, so the panel hides and the text box widens again.
					if (_operatingMode == OperatingModeType.AUTO)
					{
						_miFileLoad.Enabled = !running;
						_miMovePPToMain.Enabled = !running && _tbRapidCode._ctrlServer.Task.ProgramExist;
						_btOpenEditor.Enabled = false;
						_btModPos.Enabled = false;
						_btFindMP.Enabled = false;
						_btFindPP.Enabled = false;
						_miSpecial.Enabled = false;
						if (_miSpecial.Pressed)
						{
							_miSpecial.Pressed = false;
							this._miSpecial_Click(this._miSpecial, System.EventArgs.Empty);
						}
					}
					else
					{
						// In the other modes the editing buttons follow the running state. ModPos
						// also needs the text box to allow it, and Find MP needs a known motion
						// pointer.
						_miSpecial.Enabled = true;
						_miFileLoad.Enabled = !running;
						_miMovePPToMain.Enabled = !running && _tbRapidCode._ctrlServer.Task.ProgramExist;
						_btOpenEditor.Enabled = !running;
						_btModPos.Enabled = !running && _tbRapidCode.CheckModPos();
						_btFindMP.Enabled = !running && (_tbRapidCode._motionPointer != null);
						// Find PP is enabled exactly when the reset menu item is.
						_btFindPP.Enabled = _miMovePPToMain.Enabled;
					}

					// AUTO_TEST runs after the mode branch above and turns loading, editing and
					// ModPos off on top of it.
					if (_operatingMode == OperatingModeType.AUTO_TEST)
					{
						_miFileLoad.Enabled = false;
						_btOpenEditor.Enabled = false;
						_btModPos.Enabled = false;
					}
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateAll_UI", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateAll_UI", ex);
			}
		}


		/// <summary>
		/// Handler for operating mode change.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OperatingModeChanged(object sender, OperatingModeTypeArgs e)
		{
			try
			{
				// The mode is stored before UpdateAll so UpdateAll_UI sees it; the mode args
				// themselves are not execution args.
				_operatingMode = e.OperatingMode;

				UpdateAll(sender, e);
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "OperatingModeChanged", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "OperatingModeChanged", ex);
			}
		}

		/// <summary>
		/// TaskButton_Click
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TaskButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				//update ui and rapid editor.
				TpsCtrlToolBarButton button = (TpsCtrlToolBarButton)sender;
				// The clicked button's Tag is its Task; the task is shown first, then the tab
				// colours are refreshed.
				this.ChangeActiveTask((Task)button.Tag);
				UpdateTabFontColor();
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "TaskButton_Click", ex);
			}
		}

		/// <summary>
		/// Update the colors of the toolbar buttons according to the selected task. 
		/// </summary>
		private void UpdateTabFontColor()
		{
			try
			{
				foreach (TpsCtrlToolBarButton button in _tbTasks.Buttons)
				{
					// The selected tab is drawn gray and all others black; each button is
					// invalidated to repaint.
					if (button != _tbTasks.SelectedItem)
					{
						button.ForeColor = Color.Black;
					}
					else
					{
						button.ForeColor = Color.Gray;
					}
					button.Invalidate();
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateTabFontColor", ex);
			}
		}

		/// <summary>
		/// Controller State Change.
		/// </summary>
		private void Controller_StateChange(object sender, StateTypeArgs state)
		{
			try
			{
				_ctrlState = state.State;
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Controller_StateChange", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Controller_StateChange", ex);
			}
		}

		/// <summary>
		/// Update handler for the two find buttons.
		/// </summary>
		/// 
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _btFindPointer_Click(object sender, EventArgs e)
		{
			try
			{
				// True for the PP button and false for the MP button, matching FindPointer's flag
				// used in onModPosDialog_Closed.
				_tbRapidCode.FindPointer(sender.Equals(_btFindPP));
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "_btFindPointer_Click", ex);
			}
		}

		/// <summary>
		/// Update handler for the specail menu. Shows buttons for debugging.
		/// </summary>
		private void _miSpecial_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Buttons are located in panel
				_pnlSpecial.Visible = this._miSpecial.Pressed;

				// The width of the task list.
				int w1 = 0;
				// The tab width is subtracted only when the tabs are shown, which ListTasks does
				// for more than one task. Example: 640 panel, 135 tabs, 140 special panel gives a
				// text box 365 wide.
				if (this._tbTasks.Buttons.Count > 1)
				{
					// Tasktabs is visible
					w1 = this._tbTasks.Width;
				}

				if (this._pnlSpecial.Visible == true)
				{
					this._tbRapidCode.Width = this.MainPanel.Width - w1 - this._pnlSpecial.Width;
				}
				else
				{
					this._tbRapidCode.Width = this.MainPanel.Width - w1;
				}
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "_miSpecial_Click", ex);
			}
		}

		/// <summary>
		/// Paint handler for the panel containing the buttons.
		/// </summary>
		private void _pnlSpecial_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			try
			{
				// Draws a vertical line at x=0 as the panel's left border, from the clip top down
				// to the clip height.
				e.Graphics.DrawLine(this._pen, 0, e.ClipRectangle.Top, 0,
					e.ClipRectangle.Height);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_pnlSpecial_Paint", ex);
			}
		}

		/// <summary>
		/// Handles execution state change events from the Dcl.Rapid.Rapid object
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void onRapid_ExecutionStateChange(object sender, DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStateArgs args)
		{
			try
			{
				// Events are ignored while the window is deactivated; Activate refreshes the tabs
				// through UpdateTabUI().
				if (IsEventEnabled)
				{
					this.Invoke(new EventHandler(UpdateTabUI), new object[] { sender, args });
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "onTask_ExecutionStateChange", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "onTask_ExecutionStateChange", ex);
			}
		}

		/// <summary>
		/// Updates the UI Tab according to the execution Args.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void UpdateTabUI(object sender, EventArgs args)
		{
			try
			{
				DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStateArgs exArgs = args as DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStateArgs;
				if (exArgs != null)
				{
					TpsCtrlToolBarButton btn;
					// Each task state in the event is matched to a tab by task name; names without
					// a tab, such as non-normal tasks, are skipped.
					foreach (DRAVEVIO.Robotics.Dcl.Rapid.Rapid.TaskExecutionState ts in exArgs.Task)
					{
						btn = _tbTasks.Buttons[ts.Name];
						if (btn != null)
						{
							UpdateTaskToolBarButton(btn, ts.State);
						}
					}
				}
				else
				{
					// Any other args type is treated as an error and passed to GenerateException
					// below.
					throw new ArgumentException("args is not of type DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStateArgs!");
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateTabUI", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateTabUI", ex);
			}
		}

		/// <summary>
		/// Update ProdWindows UI according to the ExecutionState.
		/// </summary>
		private void UpdateTabUI()
		{
			try
			{
				Task currentTask = null;
				ExecutionState state = ExecutionState.Off;

				// Reads each tab's task directly, so changes missed while events were disabled are
				// shown on Activate. A tab without a Task counts as Off.
				foreach (TpsCtrlToolBarButton btn in _tbTasks.Buttons)
				{
					currentTask = btn.Tag as Task;
					if (currentTask != null)
					{
						state = currentTask.ExecutionState;
					}
					else
					{
						state = ExecutionState.Off;
					}
					UpdateTaskToolBarButton(btn, state);
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateTabUI", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateTabUI", ex);
			}
		}
		/// <summary>
		/// Update the execution state status of the task toolbar button.
		/// </summary>
		/// <param name="btn"></param>
		/// <param name="state"></param>
		private void UpdateTaskToolBarButton(TpsCtrlToolBarButton btn, ExecutionState state)
		{
			try
			{
				bool redraw = false;
				Image stateImage = null;

				// Running and Stopped get their cached images; any other state clears the image.
				// Buttons are repainted only when the image actually changes, which is checked by
				// reference against the cached images.
				if (state == ExecutionState.Running)
				{
					if (btn.DescriptionImage != _imRunningExecState)
					{
						stateImage = _imRunningExecState;
						redraw = true;
					}
				}
				else if (state == ExecutionState.Stopped)
				{
					if (btn.DescriptionImage != _imStoppedExecState)
					{
						stateImage = _imStoppedExecState;
						redraw = true;
					}
				}
				else if (btn.DescriptionImage != null)
				{
					stateImage = null;
					redraw = true;
				}

				if (redraw)
				{
					btn.DescriptionImage = stateImage;
					btn.Invalidate();
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "UpdateTaskToolBarButton", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "UpdateTaskToolBarButton", ex);
			}
		}

		/// <summary>
		/// XML file changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="msg"></param>
		private void Update_miFileLoad(object sender, TafReflectionMessage msg)
		{
			string recUasLevel = null;
			try
			{
				// Only the case without the load right needs re-evaluation, because with the right
				// the real load handler is wired once in InitializeComponent.
				if (_grantLOAD == null)
				{
					// The view level is re-read here because the settings file changed.
					recUasLevel = _tpsFPSystemSettings.GetProperty("UASViewLevel", "level");
					if (recUasLevel.Equals(DRAVEVIO.Robotics.Tps.Controls.UASViewLevelTypes.IDENTICAL.ToString()))
					{
						this._miFileLoad.Text = _tpsRM.GetString("VIEWRCO_TXT_CMDADDEPRG");
						// Removing before adding keeps exactly one subscription however often the
						// settings change.
						this._miFileLoad.Click -= new System.EventHandler(this.uas_ProgramLoad_Click);
						this._miFileLoad.Click += new System.EventHandler(this.uas_ProgramLoad_Click);
					}
					else
					{
						this._miFileLoad.Text = "";
						this._miFileLoad.Click -= new System.EventHandler(this.uas_ProgramLoad_Click);
					}
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Update_miFileLoad", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Update_miFileLoad", ex);
			}
		}

		#endregion

		#region Overrided methods ie Dispose

		/// <summary>
		/// Cleans up any resources being used.
		/// </summary>
		/// <param name="disposing">True if disposeing</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				// The IsDisposed guard stops a second Dispose from disposing children again.
				if (!this.IsDisposed)
				{
					if (disposing)
					{
						_tbRapidCode.Dispose();

						if (_tbTasks != null)
						{
							// Each Tag holds a Task created in ListTasks and owned by this window,
							// so it is disposed along with its button.
							foreach (TpsCtrlToolBarButton b in _tbTasks.Buttons)
							{
								((Task)b.Tag).Dispose();
								b.Dispose();
							}
							_tbTasks.Dispose();
							_tbTasks = null;
						}
						_pen.Dispose();

						if (_modPosDialog != null)
						{
							_modPosDialog.Dispose();
						}
						_modPosDialog = null;
					}
					// The base class is disposed on both paths, but only on the first call.
					base.Dispose(disposing);
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Dispose", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Dispose", ex);
			}
		}
		#endregion

		#region ITafSetup Members


		/// <summary>
		/// ITacSetup.Install
		/// </summary>
		bool ITacSetup.Install(object tafSite, object initData)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				// Handlers are attached before the current state and mode are read, so a change in
				// between still reaches them.
				_tbRapidCode._ctrlServer.ControllerStateChanged += new StateChangeHandler(Controller_StateChange);
				_tbRapidCode._ctrlServer.TaskExecutionStateChanged += new Task.ExecutionStateChangeHandler(Task_ExecutionChanged);
				_tbRapidCode._ctrlServer.ControllerOperatingModeChanged += new OperatingModeChangeHandler(OperatingModeChanged);
				_tbRapidCode._ctrlServer.TitleTextChanged += new EventHandler(TitleTextChanged);
				_ctrlState = _tbRapidCode._ctrlServer.State;
				_operatingMode = _tbRapidCode._ctrlServer.Mode;
				// The tabs must exist before the Rapid execution-state subscription and before
				// ChangeActiveTask reads the selected tab.
				ListTasks();
				_tbRapidCode._ctrlServer.Rapid.ExecutionStateChange += new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.RapidExecutionStateChangeHandler(onRapid_ExecutionStateChange);
				if (_tbTasks.SelectedItem != null)
				{
					this.ChangeActiveTask((Task)_tbTasks.SelectedItem.Tag);
				}
				UpdateTabFontColor();
				// The site references are stored last; if an earlier step throws, they stay null
				// and OpenEditor_Click cannot launch.
				_itafSite = (ITafSite)tafSite;
				_tpsLaunchService = (ITpsViewLaunchServices)tafSite;
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Install", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Install", ex);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}

			return true;
		}

		/// <summary>
		/// ITacSetup.Uninstall
		/// </summary>
		void ITacSetup.Uninstall()
		{
			try
			{
				// Detaches the handlers attached in Install.
				_tbRapidCode._ctrlServer.Rapid.ExecutionStateChange -= new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.RapidExecutionStateChangeHandler(onRapid_ExecutionStateChange);
				_tbRapidCode._ctrlServer.ControllerStateChanged -= new StateChangeHandler(Controller_StateChange);
				_tbRapidCode._ctrlServer.TaskExecutionStateChanged -= new Task.ExecutionStateChangeHandler(Task_ExecutionChanged);
				_tbRapidCode._ctrlServer.ControllerOperatingModeChanged -= new OperatingModeChangeHandler(OperatingModeChanged);
				_tbRapidCode._ctrlServer.TitleTextChanged -= new EventHandler(TitleTextChanged);
				_itafSite = null;
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.TraceHandledSystemExceptions(this, "Uninstall", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Uninstall", ex);
			}
		}

		#endregion

		#region ITafActivation Members
		/// <summary>
		/// ITacActivation.Activate
		/// </summary>
		void ITacActivation.Activate()
		{
			try
			{
				// Events are enabled before the full tab refresh, so no state change is lost
				// between the refresh and the first event.
				IsEventEnabled = true;
				UpdateTabUI();
				// The pointers are fetched before ConnectPointers so the text box starts from the
				// current positions.
				_tbRapidCode._programPointer = _tbRapidCode.GetProgramPointer();
				_tbRapidCode._motionPointer = _tbRapidCode.GetMotionPointer();
				_tbRapidCode.ConnectPointers(true);
				// The mode is re-read because mode-change events could have been missed while
				// inactive.
				_operatingMode = _tbRapidCode.GetOperatingMode();
				UpdateAll(null, null);

				// Detached again in Deactivate, so this subscription exists only while the window
				// is active.
				_tbRapidCode._ctrlServer.RapidExecutionStatusChanged += new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusChangeHandler(RapidExecutionStatusChanged);
				activate_message_box = false;
			}
			catch (GeneralException gex)
			{
				// The error box is shown only once until the user closes it; the exception is then
				// rethrown through the helper.
				if (!activate_message_box)
				{
					string message = _tpsRM.GetString("VIEWPROD_TXT_ACTIVATEERROR");
					GTPUMessageBox.Show(this,
						new MessageBoxEventHandler(Activate_message_handler),
						message, _tpsRM.GetString("VIEWPROD_TXT_CAPTION"), MessageBoxIcon.Exclamation,
						MessageBoxButtons.OK);
					activate_message_box = true;
				}
				ExceptionHelp.ReThrowException(this, "Activate", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Activate", ex);
			}
		}

		private void Activate_message_handler(object sender, MessageBoxEventArgs e)
		{
			try
			{
				// Closing the box allows the next failed activation to show it again.
				activate_message_box = false;
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.HandleException(this, "Warning_ProgramLoad", ex);
			}
		}


		/// <summary>
		/// ITacActivation.Deactivate
		/// </summary>
		void ITacActivation.Deactivate()
		{
			try
			{
				// Events are disabled first so no handler marshals updates while pointers are
				// disconnected and the subscription is removed.
				IsEventEnabled = false;
				_tbRapidCode.ConnectPointers(false);
				_tbRapidCode._ctrlServer.RapidExecutionStatusChanged -= new DRAVEVIO.Robotics.Dcl.Rapid.Rapid.ExecutionStatusChangeHandler(RapidExecutionStatusChanged);

				// MotionPointer dialog stays open and connected to TpsCtrlModPos instance between activate deactivate.
				// Making dialog unuseable, as pointer changes are not listened to.
				if (_modPosDialog != null)
				{
					_modPosDialog.CloseDialog();
				}
			}
			catch (GeneralException gex)
			{
				ExceptionHelp.ReThrowException(this, "Deactivate", gex);
			}
			catch (System.Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Deactivate", ex);
			}
		}
		#endregion
	}
}
