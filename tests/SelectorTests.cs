/*
 * Checks the Mission Planner folder selector: what SelectorForm shows for a given folder and
 * whether its save button is enabled. It also checks how MpHostSelectionStore detects, saves,
 * loads and clears a selection and compares versions. The constructor points XDG_DATA_HOME at a
 * new folder before each test. That variable is process-wide, so the tests rely on the assembly
 * running them one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RotateWaypointsPlugin1;
using RotateWaypointsPlugin1.MpHostSelector;
using Xunit;

namespace Tests
{
    public class SelectorTests
    {
        /// <summary>
        /// The folder of the MissionPlanner.exe built from stubs/MissionPlanner, whose version
        /// resource reads 1.3.83 by default.
        /// </summary>
        private static readonly string StandInFolder = Path.GetDirectoryName(Programs.Output("stubs/MissionPlanner", "MissionPlanner.exe"));

        public SelectorTests()
        {
            // Keeps the saved selection away from the real user's folders.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Programs.TempFolder());
        }

        private static bool Shows(Form form, string text)
        {
            // Searches only the form's direct child controls, for an exact text match.
            return form.Controls.OfType<Control>().Any(c => c.Text == text);
        }

        private static Button SaveButton(Form form)
        {
            // Single fails the test unless exactly one button has this label.
            return form.Controls.OfType<Button>().Single(b => b.Text == "保存这个版本");
        }

        [Fact]
        public void SuggestedStandInFolderShowsItsVersionAndEnablesSave()
        {
            using (SelectorForm form = new SelectorForm(StandInFolder))
            {
                Assert.True(Shows(form, "检测到版本：1.3.83"));
                Assert.True(SaveButton(form).Enabled);
            }
        }

        [Fact]
        public void FolderWithoutMissionPlannerOrEmptyPathGivesItsReasonAndKeepsSaveDisabled()
        {
            // An existing but empty folder must show its reason and keep save disabled. A
            // whitespace-only path gives a different reason.
            using (SelectorForm form = new SelectorForm(Programs.TempFolder()))
            {
                Assert.True(Shows(form, "这个文件夹里没有 MissionPlanner.exe，请重新选择。"));
                Assert.False(SaveButton(form).Enabled);
            }
            MpHostSelection selection;
            string reason;
            Assert.False(MpHostSelectionStore.TryDetectMissionPlanner("  ", out selection, out reason));
            Assert.Equal("请选择 Mission Planner 主程序所在目录。", reason);
        }

        [Fact]
        public void SavedSelectionLoadsBackAndIsShownWithoutSuggestion()
        {
            MpHostSelection selection;
            string reason;
            // Detection gets a trailing separator, yet the loaded directory must equal the folder
            // without it.
            Assert.True(MpHostSelectionStore.TryDetectMissionPlanner(StandInFolder + Path.DirectorySeparatorChar, out selection, out reason));
            Assert.True(MpHostSelectionStore.Save(selection, out reason), reason);

            MpHostSelection loaded;
            Assert.True(MpHostSelectionStore.TryLoad(out loaded, out reason), reason);
            Assert.Equal(StandInFolder, loaded.MissionPlannerDirectory);
            Assert.Equal("1.3.83", loaded.MissionPlannerVersion);
            // With an empty suggestion, the form must show the saved directory in its only
            // TextBox.
            using (SelectorForm form = new SelectorForm(string.Empty))
            {
                Assert.Equal(StandInFolder, form.Controls.OfType<TextBox>().Single().Text);
            }
        }

        [Fact]
        public void ClearResetsToTheBaseline()
        {
            MpHostSelection selection;
            string reason;
            Assert.True(MpHostSelectionStore.TryDetectMissionPlanner(StandInFolder, out selection, out reason));
            Assert.True(MpHostSelectionStore.Save(selection, out reason), reason);
            // Clear must remove the file at ConfigPath, after which TryLoad fails.
            MpHostSelectionStore.Clear();
            Assert.False(File.Exists(MpHostSelectionStore.ConfigPath));
            Assert.False(MpHostSelectionStore.TryLoad(out selection, out reason));
        }

        [Fact]
        public void OnlyTheBaselineVersionCountsAsBaseline()
        {
            // Normalizing trims the text and keeps only the leading numeric version, dropping a
            // pre-release, build or bracketed suffix. Baseline means 1.3.77 whatever the suffix or
            // fourth part; 1.3.78 and non-numeric text do not count.
            Assert.Equal("1.3.77", MpHostSelectionStore.NormalizeVersion(" 1.3.77-beta+x (x64)"));
            Assert.True(MpHostSelectionStore.IsBaselineVersion("1.3.77-beta+x (x64)"));
            Assert.True(MpHostSelectionStore.IsBaselineVersion("1.3.77.5"));
            Assert.False(MpHostSelectionStore.IsBaselineVersion("1.3.78"));
            Assert.False(MpHostSelectionStore.IsBaselineVersion("未知"));
        }
    }
}
