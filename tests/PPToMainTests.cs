/*
 * Tests cover the PP to Main command in AUTO on Demo.pgf. Each press asks for confirmation first;
 * the tests then check where the program pointer ends up, what the title shows and which error
 * text appears when the command is refused.
 */
using DRAVEVIO.Robotics.Dcl;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class PPToMainTests
	{
		[Fact]
		public void MovesTheProgramPointerBackToMain()
		{
			using (Pendant pendant = new Pendant("AUTO", "Demo.pgf"))
			{
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				// Two steps move the program pointer off main's first instruction, so that the
				// reset is visible.
				Assert.Equal("MoveL pPick, v500, fine, tool0;", pendant.PPRow);

				pendant.Press("PP to Main");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_WARNRESETPP"), pendant.DialogText);
				pendant.Answer("Yes");

				// After Yes, the program pointer is back on main's first instruction, no motion
				// pointer row is shown (-1), the title names main, and mastership is not left
				// held.
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.PPRow);
				Assert.Equal(-1, pendant.Code.MotionPointerRow);
				Assert.Equal("Production Window : MainModule in T_ROB1/main", pendant.Title);
				Assert.False(VirtualController.MastershipHeld);
			}
		}

		[Fact]
		public void RefusesWhileATaskRunsOrMainIsMissingOrMastershipIsHeldElsewhere()
		{
			using (Pendant pendant = new Pendant("AUTO", "Demo.pgf"))
			{
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				VirtualController.Start("T_ROB1");
				pendant.Press("PP to Main");
				// While the task runs, the press opens nothing and the command is disabled.
				Assert.False(pendant.Item("PP to Main").Enabled);
				VirtualController.Stop("T_ROB1");
				pendant.Press("PP to Main");
				// The confirmation is raised while the task is stopped, and the task is started
				// before Yes, so the execution check happens after the answer.
				VirtualController.Start("T_ROB1");
				pendant.Answer("Yes");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_TASKEXECUTING"), pendant.DialogText);
				pendant.Answer("OK");
				VirtualController.Stop("T_ROB1");

				VirtualController.HoldMastershipElsewhere(true);
				pendant.Press("PP to Main");
				pendant.Answer("Yes");
				Assert.Contains(Pendant.Text("VIEWRCO_TXT_MASTERSHIPERROR"), pendant.DialogText);
				pendant.Answer("OK");
				// A refusal because of mastership leaves the program pointer where it was.
				Assert.Equal("MoveL pPick, v500, fine, tool0;", pendant.PPRow);
				VirtualController.HoldMastershipElsewhere(false);

				// The replacement module has no main, which produces the VIEWPROD_TXT_ERRPP text.
				Pendant.Load("T_ROB1", pendant.Write("nomain.prg", "MODULE NoMain\n  PROC other()\n    WaitTime 1;\n  ENDPROC\nENDMODULE"));
				pendant.Press("PP to Main");
				pendant.Answer("Yes");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_ERRPP"), pendant.DialogText);
			}
		}
	}
}
