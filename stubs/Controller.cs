// Stand-in for the maker's controller library (Dcl.Controller): the controller object, its state, operating
// mode, user rights and mastership, read from the in-process robot controller (VirtualController).
using System;

namespace DRAVEVIO.Robotics.Dcl.Controller
{
	public enum OperatingModeType { AUTO, AUTO_TEST, MANUAL_REDUCED }

	public enum StateType { MotorsOff, MotorsOn, UpdatingPanel }

	public enum MastershipResource { System }

	/// <summary>A right the user holds.</summary>
	public class Grant { }

	public class OperatingModeTypeArgs : EventArgs
	{
		public OperatingModeTypeArgs(OperatingModeType mode) { OperatingMode = mode; }
		public OperatingModeType OperatingMode { get; }
	}

	public delegate void OperatingModeChangeHandler(object sender, OperatingModeTypeArgs e);

	public class StateTypeArgs : EventArgs
	{
		public StateTypeArgs(StateType state) { State = state; }
		public StateType State { get; }
	}

	public delegate void StateChangeHandler(object sender, StateTypeArgs e);

	public class Controller : IDisposable
	{
		public Controller() { VirtualController.Changed += OnChanged; }

		public OperatingModeType OperatingMode => VirtualController.Mode;
		public StateType State => VirtualController.State;
		public event OperatingModeChangeHandler OperatingModeChanged;
		public event StateChangeHandler StateChanged;

		/// <returns>The grant, or null when the user lacks the right.</returns>
		public Grant CheckUASRights(string right) => Array.IndexOf(VirtualController.LackedRights, right) < 0 ? new Grant() : null;

		public void RequestMaster(MastershipResource resource) => VirtualController.RequestMaster();
		public void ReleaseMaster(MastershipResource resource) => VirtualController.ReleaseMaster();

		private void OnChanged(string task, VirtualController.Change change)
		{
			if (change == VirtualController.Change.Mode) OperatingModeChanged?.Invoke(this, new OperatingModeTypeArgs(OperatingMode));
			if (change == VirtualController.Change.State) StateChanged?.Invoke(this, new StateTypeArgs(State));
		}

		public void Dispose() => VirtualController.Changed -= OnChanged;
	}
}
