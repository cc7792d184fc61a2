/*
 * Checks the Edit Program command of the Debug menu through the Pendant harness, whose Site
 * records each launch. The view asks the host to open the RAPID editor at the program pointer's
 * task, module and row. If the host refuses, it falls back to the RAPID view, and it shows an
 * error once that launch is refused as well.
 */
using DRAVEVIO.Robotics.Dcl;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class EditProgramTests
	{
		[Fact]
		public void LaunchesTheRapidEditorAtTheProgramPointer()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				// Two steps leave the program pointer in module Routines, so the launch names that
				// module and not MainModule.
				VirtualController.Step("T_ROB1");
				VirtualController.Step("T_ROB1");
				pendant.Press("Debug");
				pendant.Press("Edit Program");
				Assert.Equal(new[] { "RapidEditor T_ROB1 Routines 6" }, pendant.Site.Launches);
				Assert.Null(pendant.Dialog);
			}
		}

		[Fact]
		public void FallsBackToTheRapidViewAndReportsWhenTheHostRefuses()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				pendant.Press("Debug");
				pendant.Site.ViewAnswer = false;
				pendant.Press("Edit Program");
				Assert.Equal(new[] { "RapidEditor T_ROB1 MainModule 5", "TpsViewRapid.dll" }, pendant.Site.Launches);
				Assert.Null(pendant.Dialog);

				pendant.Site.ControlAnswer = false;
				pendant.Press("Edit Program");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_EDITPROGERROR"), pendant.DialogText);
			}
		}
	}
}
