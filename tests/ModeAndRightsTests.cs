/*
 * Tests check how commands react to the operating mode, to the controller state and to the user's
 * rights. Rights are removed by adding Lacks elements to the controller settings, and the
 * pendant's view level is switched between HIDDEN and IDENTICAL.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Dcl.Controller;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class ModeAndRightsTests
	{
		[Fact]
		public void CommandsFollowTheOperatingModeAndTheControllerState()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				pendant.Press("Debug");
				// In AUTO, Debug is disabled and Find PP is hidden, while Load Program... stays
				// enabled; AUTO_TEST reverses this for the editing commands and enables Debug and
				// PP to Main.
				VirtualController.SetOperatingMode(OperatingModeType.AUTO);
				Assert.False(pendant.Item("Debug").Enabled);
				Assert.False(pendant.Item("Find PP").Visible);
				Assert.True(pendant.Item("Load Program...").Enabled);

				VirtualController.SetOperatingMode(OperatingModeType.AUTO_TEST);
				Assert.True(pendant.Item("Debug").Enabled);
				Assert.False(pendant.Item("Load Program...").Enabled);
				Assert.False(pendant.Item("Edit Program").Enabled);
				Assert.True(pendant.Item("PP to Main").Enabled);

				// While the state is UpdatingPanel, a Step made after the view is deactivated and
				// activated again leaves the shown program pointer on main's first move.
				VirtualController.SetState(StateType.UpdatingPanel);
				((ITacActivation)pendant.View).Deactivate();
				((ITacActivation)pendant.View).Activate();
				VirtualController.Step("T_ROB1");
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.PPRow);
			}
		}

		[Fact]
		public void CommandsTheUserHasNoRightToAreDeniedOrHidden()
		{
			// Both rights are missing for each pendant in this test.
			const string lacks = "<Lacks right='UAS_RAPID_LOADPROGRAM'/><Lacks right='UAS_RAPID_MODPOS'/>";
			using (Pendant pendant = new Pendant("AUTO", settings: lacks))
			{
				pendant.Press("Load Program...");
				// In AUTO the button is still shown, and pressing it shows the access-denied text.
				Assert.Contains(Pendant.Text("VIEWUAS_TXT_ACCDENIEDMSG"), pendant.DialogText);
			}
			using (Pendant pendant = new Pendant(settings: lacks, level: "HIDDEN"))
			{
				// At level HIDDEN, neither command is present anywhere in the view's control tree.
				Assert.DoesNotContain(Pendant.All(pendant.View), c => c.Text == "Load Program..." || c.Text == "Modify Position");
				pendant.SetLevel("IDENTICAL");
				// The button reappears some time after SetLevel, so the loop pumps messages and
				// polls up to 100 times at 50 ms, about 5 s, before pressing it.
				for (int i = 0; i < 100 && !Pendant.All(pendant.View).Any(c => c.Text == "Load Program..."); i++)
				{
					Application.DoEvents();
					Thread.Sleep(50);
				}
				pendant.Press("Load Program...");
				Assert.Contains(Pendant.Text("VIEWUAS_TXT_ACCDENIEDMSG"), pendant.DialogText);
			}
		}
	}
}
