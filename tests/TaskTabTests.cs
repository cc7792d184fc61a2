/*
 * Tests show that the view adds a tab button for each NORMAL task but none for a STATIC task.
 * Pressing a tab switches the code, pointer and title to that task, and only a task's own
 * execution changes the image on its tab.
 */
using System.Drawing;
using System.Linq;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.Controls;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class TaskTabTests
	{
		[Fact]
		public void ShowsATabPerNormalTaskWithItsProgramAndExecutionState()
		{
			// SC1 is a STATIC task, so no control shows its name.
			using (Pendant pendant = new Pendant(program: "Demo.pgf", settings: "<Task name='T_ROB2' type='NORMAL'/><Task name='SC1' type='STATIC'/>"))
			{
				Pendant.Load("T_ROB2", "Square.prg");
				TpsCtrlToolBarButton first = (TpsCtrlToolBarButton)pendant.Item("T_ROB1"), second = (TpsCtrlToolBarButton)pendant.Item("T_ROB2");
				Assert.DoesNotContain(Pendant.All(pendant.View), c => c.Text == "SC1");
				Assert.Equal(505, pendant.Code.Width);
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.PPRow);

				pendant.Press("T_ROB2");
				// After T_ROB2 is pressed, the pointer row and the title come from Square in
				// T_ROB2.
				Assert.Equal("MoveL *, v200, fine, tool0;", pendant.PPRow);
				Assert.Equal("Production Window : Square in T_ROB2/main", pendant.Title);
				// After the press, the T_ROB1 tab's text is Black and the T_ROB2 tab's text is
				// Gray.
				Assert.Equal(new[] { Color.Black, Color.Gray }, new[] { first.ForeColor, second.ForeColor });

				Image stopped = second.DescriptionImage;
				VirtualController.Start("T_ROB2");
				Assert.NotNull(second.DescriptionImage);
				// Starting T_ROB2 replaces only its own tab image; the T_ROB1 tab keeps the same
				// instance.
				Assert.NotSame(stopped, second.DescriptionImage);
				Assert.Same(stopped, first.DescriptionImage);
			}
		}
	}
}
