/*
 * Checks how the production view follows the program and motion pointers as the controller steps a
 * task. The cases are a call into a procedure of another module, steps while the view is inactive,
 * loading a new program, and Find MP and Find PP in the Debug panel. A NOVIEW module and a service
 * routine, whose text must not be shown, are checked too.
 */
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class FollowTests
	{
		[Fact]
		public void FollowsThePointersIntoAProcOfAnotherModuleWhileRunning()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				VirtualController.Start("T_ROB1");
				// Loading is disabled while the task runs and is enabled again after Stop.
				Assert.False(pendant.Item("Load Program...").Enabled);
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				Assert.Equal("MoveL pPick, v500, fine, tool0;", pendant.PPRow);
				Assert.Equal("Production Window : Routines in T_ROB1/Pick", pendant.Title);
				// This step executes the MoveL, so the motion pointer stays on it while the
				// program pointer moves to the next instruction.
				VirtualController.Step("T_ROB1");
				Assert.Equal("SetDO doGripper, 1;", pendant.PPRow);
				Assert.Equal("MoveL pPick, v500, fine, tool0;", pendant.MPRow);
				VirtualController.Stop("T_ROB1");
				Assert.True(pendant.Item("Load Program...").Enabled);

				((ITacActivation)pendant.View).Deactivate();
				// Steps made while the view is deactivated leave the shown pointer where it was,
				// and Activate catches up to the controller's pointer.
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				Assert.Equal("SetDO doGripper, 1;", pendant.PPRow);
				((ITacActivation)pendant.View).Activate();
				Assert.Equal("MoveL pPlace, v500, fine, tool0;", pendant.PPRow);

				Pendant.Load("T_ROB1", "Square.prg");
				Assert.Equal("MoveL *, v200, fine, tool0;", pendant.PPRow);
				Assert.Equal("Production Window : Square in T_ROB1/main", pendant.Title);
			}
		}

		[Fact]
		public void DebugPanelFindsTheMotionAndProgramPointers()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				pendant.Press("Debug");
				Assert.True(pendant.Item("Find MP").Visible);
				// The Debug panel narrows the code view from 640 to 500, and closing it restores
				// 640.
				Assert.Equal(500, pendant.Code.Width);

				pendant.Press("Find MP");
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.MPRow);
				// The text now shows the motion pointer's place, and -1 means the program pointer
				// lies outside it.
				Assert.Equal(-1, pendant.Code.ProgramPointerRow);
				pendant.Press("Find PP");
				Assert.Equal("MoveL pPick, v500, fine, tool0;", pendant.PPRow);

				pendant.Press("Debug");
				Assert.False(pendant.Item("Find MP").Visible);
				Assert.Equal(640, pendant.Code.Width);
			}
		}

		[Fact]
		public void ShowsNoTextInServiceRoutinesAndHiddenModules()
		{
			using (Pendant pendant = new Pendant(settings: "<ServiceRoutine name='Service'/>"))
			{
				Pendant.Load("T_ROB1", pendant.Write("hidden.prg", "MODULE Hidden(NOVIEW)\n PROC Secret()\n  WaitTime 1;\n ENDPROC\nENDMODULE\n"
					+ "MODULE Main\n PROC main()\n  Secret;\n  Service;\n ENDPROC\n PROC Service()\n  WaitTime 1;\n ENDPROC\nENDMODULE"));
				Assert.Equal("Secret;", pendant.PPRow);
				// The first step enters Secret in a NOVIEW module, and the third enters Service, a
				// listed service routine. Both leave the buffer empty (-1), and returning after
				// Secret's last instruction brings the pointer back to Service; in main.
				VirtualController.Step("T_ROB1");
				Assert.Equal(-1, pendant.Code.BufferStartRow);
				VirtualController.Step("T_ROB1");
				Assert.Equal("Service;", pendant.PPRow);
				VirtualController.Step("T_ROB1");
				Assert.Equal(-1, pendant.Code.BufferStartRow);
			}
		}
	}
}
