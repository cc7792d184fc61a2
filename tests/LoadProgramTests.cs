/*
 * Drives Load Program... in AUTO mode, starting with Square.prg loaded. It checks the warning
 * before the task's program is replaced, the file dialog that opens in HOME, and a successful .pgf
 * load. It also checks the messages for a syntax error, a missing or unsuitable file, mastership
 * held elsewhere and a program without main.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.Rapid;
using Xunit;

namespace DRAVEVIO.Robotics.Tps.Production.Tests
{
	public class LoadProgramTests
	{
		[Fact]
		public void LoadsAPgfChosenInTheFileDialogAndRemembersItsFolder()
		{
			using (Pendant pendant = new Pendant("AUTO", "Square.prg"))
			{
				pendant.Press("Load Program...");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_WARNLOADPRG", "T_ROB1"), pendant.DialogText);
				pendant.Answer("Yes");
				Assert.Equal(Pendant.Home, pendant.Dialog.Text);
				Assert.Equal(new[] { "Demo.pgf", "Square.prg" }, Pendant.All(pendant.Dialog).OfType<ListBox>().Single().Items.Cast<string>());
				pendant.LoadThroughMenuDialog("Demo.pgf");

				Assert.Null(pendant.Dialog);
				Assert.Equal("MoveJ pHome, v1000, z50, tool0;", pendant.PPRow);
				Assert.Equal("Production Window : MainModule in T_ROB1/main", pendant.Title);
				Assert.False(VirtualController.MastershipHeld);
				Assert.Equal(Pendant.Home + "/", TpsRapidFileManager.ProgramSaveLocation());
			}
		}

		[Fact]
		public void ReportsWhatKeepsAProgramFromLoading()
		{
			using (Pendant pendant = new Pendant("AUTO", "Square.prg"))
			{
				File.WriteAllText(Path.Combine(pendant.Folder, "usedpaths.txt"), pendant.Folder);
				// The MoveL lacks its semicolon, so Module throws FormatException and Load returns
				// Aborted without replacing the modules.
				pendant.Write("syntax.prg", "MODULE Bad\n  PROC main()\n    MoveL *, v200, fine, tool0\n  ENDPROC\nENDMODULE");
				pendant.Write("nomain.prg", "MODULE NoMain\n  PROC other()\n    WaitTime 1;\n  ENDPROC\nENDMODULE");
				pendant.Write("notes.txt", "MODULE X\nENDMODULE");

				pendant.Press("Load Program...");
				pendant.Answer("No");
				Assert.Null(pendant.Dialog);
				pendant.Press("Load Program...");
				pendant.Answer("Yes");
				pendant.Answer("Cancel");
				Assert.Null(pendant.Dialog);

				string[,] cases =
				{
					{ "syntax.prg", Pendant.Text("VIEWRCO_TXT_SYNTAXERRPRG") },
					{ "missing.pgf", Pendant.Text("VIEWRCO_TXT_ERRLOADPRG", pendant.Folder + "/missing.pgf") },
					{ "notes.txt", Pendant.Text("VIEWRCO_TXT_ERRLOADPRG", pendant.Folder + "/notes.txt") },
				};
				for (int i = 0; i < cases.GetLength(0); i++)
				{
					pendant.LoadThroughMenu(cases[i, 0]);
					Assert.Contains(cases[i, 1], pendant.DialogText);
					pendant.Answer("OK");
					// Each failed load keeps the old program and its pointer on Square's first
					// instruction.
					Assert.Equal("MoveL *, v200, fine, tool0;", pendant.PPRow);
				}

				VirtualController.HoldMastershipElsewhere(true);
				pendant.LoadThroughMenu("nomain.prg");
				Assert.Contains(Pendant.Text("VIEWRCO_TXT_MASTERSHIPERROR"), pendant.DialogText);
				pendant.Answer("OK");
				VirtualController.HoldMastershipElsewhere(false);
				pendant.LoadThroughMenu("nomain.prg");
				// nomain.prg parses and replaces the program, but with no main the pointer is null
				// and Load returns ProgrammedStarted, so no text is shown.
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_MSG_PPFAILED"), pendant.DialogText);
				pendant.Answer("OK");
				Assert.Equal(-1, pendant.Code.BufferStartRow);
				// PP to Main then fails because ResetPCP throws when a normal task with a program
				// has no main.
				pendant.Press("PP to Main");
				pendant.Answer("Yes");
				Assert.Contains(Pendant.Text("VIEWPROD_TXT_ERRPP"), pendant.DialogText);
			}
		}
	}
}
