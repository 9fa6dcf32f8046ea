/*
 * Checks that OutputSettingsViewModel and InputPathStore keep their values across instances. A
 * SavePath set on one view model is read by the next, a blank value leaves the stored one, and
 * ResetToDefaults clears it to empty. InputPathStore keeps the last file path that was not blank.
 */
using System.IO;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// The remembered output folder and the remembered last MBOX file.
    /// </summary>
    public class OutputSettingsTests
    {
        [Fact]
        public void The_output_folder_is_remembered_until_the_workspace_is_reset()
        {
            string folder = TestSupport.NewFolder();
            // Setting SavePath stores it at once, so a view model created later reads it back.
            var first = new OutputSettingsViewModel { SavePath = folder };

            var next = new OutputSettingsViewModel();
            Assert.Equal(folder, next.SavePath);

            // A blank folder never replaces the stored one.
            next.SavePath = " ";
            Assert.Equal(folder, new OutputSettingsViewModel().SavePath);

            // A reset through the first instance changes what new instances read, so the value is
            // shared storage, not per-instance state.
            first.ResetToDefaults();
            Assert.Equal(string.Empty, new OutputSettingsViewModel().SavePath);
        }

        [Fact]
        public void The_last_mbox_file_opened_is_remembered()
        {
            string file = Path.Combine(TestSupport.NewFolder(), "Inbox.mbox");

            InputPathStore.SaveFromFile(file);
            // A whitespace-only path is ignored, so the earlier file stays remembered.
            InputPathStore.SaveFromFile(" ");

            Assert.Equal(file, InputPathStore.Load());
        }
    }
}
