/*
 * xUnit tests drive a Pendant over Demo.pgf or over small programs written to its temporary
 * folder, and check when the Modify Position command is enabled and what its dialog shows. They
 * step, start and stop T_ROB1 through VirtualController and read the result back from the pointer
 * rows of the code box.
 */
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class ModPosTests
	{
		[Fact]
		public void OpensForTheMoveInstructionAtTheMotionPointer()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				pendant.Press("Debug");
				Assert.False(pendant.Item("Modify Position").Enabled);
				// Before any step the command is disabled; one step in Debug puts the motion
				// pointer on main's first move, which enables it.
				VirtualController.Step("T_ROB1");
				Assert.True(pendant.Item("Modify Position").Enabled);

				pendant.Press("Modify Position");
				// The dialog names the task, the module and the row of the move the motion pointer
				// is on, followed by that instruction.
				Assert.Contains("T_ROB1/MainModule, row 5:\nMoveJ pHome, v1000, z50, tool0;", pendant.DialogText);
				pendant.Answer("Close");
				Assert.Null(pendant.Dialog);
				// After the dialog closes, the program pointer is on the row after the move while
				// the motion pointer stays on the move, so the dialog follows the motion pointer
				// and not the program pointer.
				Assert.Equal("Pick;", pendant.PPRow);
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.MPRow);
			}
		}

		[Fact]
		public void ClosesWhenExecutionIsReadyOrTheViewDeactivatesAndReportsErrors()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				pendant.Press("Debug");
				VirtualController.Step("T_ROB1");
				pendant.Press("Modify Position");
				// Starting the task leaves the dialog open; only the stop that follows closes it.
				VirtualController.Start("T_ROB1");
				Assert.NotNull(pendant.Dialog);
				VirtualController.Stop("T_ROB1");
				Assert.Null(pendant.Dialog);

				pendant.Press("Modify Position");
				((ITacActivation)pendant.View).Deactivate();
				Assert.Null(pendant.Dialog);
				((ITacActivation)pendant.View).Activate();

				// With mastership held elsewhere, pressing the command shows the text under
				// VIEWRCO_TXT_MPERRORMSG instead of opening the dialog.
				VirtualController.HoldMastershipElsewhere(true);
				pendant.Press("Modify Position");
				Assert.Contains(Pendant.Text("VIEWRCO_TXT_MPERRORMSG", ""), pendant.DialogText);
				pendant.Answer("OK");

				// Write returns a full path, and Load passes it through unchanged, because
				// Path.Combine returns its second argument when that argument is rooted.
				Pendant.Load("T_ROB1", pendant.Write("ro.prg", "MODULE RO(READONLY)\n PROC main()\n  MoveL *, v200, fine, tool0;\n ENDPROC\nENDMODULE"));
				VirtualController.Step("T_ROB1");
				Assert.Equal("MoveL *, v200, fine, tool0;", pendant.MPRow);
				Assert.False(pendant.Item("Modify Position").Enabled);

				Pendant.Load("T_ROB1", pendant.Write("param.prg", "MODULE Param\n VAR robtarget pHome;\n PROC main()\n  MoveL *, v200, fine, tool0;\n  Go pHome;\n ENDPROC\n PROC Go(robtarget p)\n  MoveL p, v200, fine, tool0;\n ENDPROC\nENDMODULE"));
				// The first step lands on the MoveL * in main, which enables the command; two more
				// steps enter Go, where the move targets the parameter p and the command is
				// disabled.
				VirtualController.Step("T_ROB1");
				Assert.True(pendant.Item("Modify Position").Enabled);
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				Assert.Equal("MoveL p, v200, fine, tool0;", pendant.MPRow);
				Assert.False(pendant.Item("Modify Position").Enabled);
			}
		}
	}
}
