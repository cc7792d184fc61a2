/*
 * Tests check that the view opens on main's first instruction with a matching title, and that with
 * no program in AUTO there is no code buffer row and Debug and PP to Main are disabled.
 */
using DRAVEVIO.Robotics.Dcl;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class StartTests
	{
		[Fact]
		public void OpensOnMainsFirstInstructionOrTellsThereIsNoProgramPointer()
		{
			using (Pendant pendant = new Pendant(program: "Demo.pgf"))
			{
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.PPRow);
				Assert.Equal("Production Window : MainModule in T_ROB1/main", pendant.Title);
			}
			using (Pendant pendant = new Pendant("AUTO"))
			{
				Assert.Equal(-1, pendant.Code.BufferStartRow);
				Assert.False(pendant.Item("PP to Main").Enabled);
				Assert.False(pendant.Item("Debug").Enabled);
			}
		}
	}
}
