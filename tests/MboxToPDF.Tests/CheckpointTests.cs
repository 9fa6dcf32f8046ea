/*
 * Tests the checkpoint service that tracks a batch conversion. Each test writes through one
 * ConversionCheckpointService and reads back through a new instance, so only what was stored on
 * disk under the checkpoints folder can satisfy the assertions.
 */
using System.IO;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.Services;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// Resuming a batch: one cut short is found again after a restart, and a finished or
    /// declined one is not.
    /// </summary>
    public class CheckpointTests
    {
        private static readonly string Folder = Path.Combine(TestSupport.AppDataFolder, "checkpoints");

        /// <summary>
        /// xUnit builds a new instance for each test, so this recursive delete gives every test an
        /// empty checkpoints folder.
        /// </summary>
        public CheckpointTests()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Email i has subject "Email i" and message index i.
        /// </summary>
        private static EmailItem[] Emails(int count)
            => Enumerable.Range(0, count).Select(i => TestSupport.LoadedEmail("Email " + i, index: i)).ToArray();

        [Fact]
        public void An_interrupted_batch_is_found_by_a_new_instance_with_its_progress()
        {
            var running = new ConversionCheckpointService();
            string id = running.Begin("/mail/Inbox.mbox", "/out", "Subject + Date (dd-mm-yyyy)", Emails(5));
            running.MarkSuccess(id, 0, "/out/a.pdf");
            running.MarkFailed(id, 1, "render failed");
            running.MarkFailed(id, 2, "render failed");
            // A retried failure that now succeeds counts once.
            running.MarkSuccess(id, 2, "/out/c.pdf");

            // Succeeded holds indexes 0 and 2, since index 2's success replaced its failure.
            // Failed keeps only index 1. Remaining is 5 − 2 − 1 = 2, for indexes 3 and 4.
            var found = new ConversionCheckpointService().FindIncomplete();

            Assert.Equal(id, found.Id);
            Assert.Equal("/mail/Inbox.mbox", found.MboxFilePath);
            Assert.Equal("/out", found.OutputFolder);
            Assert.Equal(5, found.TotalEmails);
            Assert.Equal(new[] { 0, 2 }, found.Succeeded.Keys.OrderBy(k => k));
            Assert.Equal("/out/c.pdf", found.Succeeded[2]);
            Assert.Equal("render failed", Assert.Single(found.Failed).Value);
            Assert.Equal(2, found.Remaining);
        }

        [Fact]
        public void A_completed_or_deleted_batch_is_not_offered_again()
        {
            var service = new ConversionCheckpointService();
            string done = service.Begin("/mail/a.mbox", "/out", "Subject + Date", Emails(1));
            service.MarkSuccess(done, 0, "/out/a.pdf");
            service.Complete(done);

            Assert.Null(new ConversionCheckpointService().FindIncomplete());
            Assert.Equal(CheckpointStatus.Completed, service.Load(done).Status);
            Assert.NotNull(service.Load(done).CompletedAt);

            string declined = service.Begin("/mail/b.mbox", "/out", "Subject + Date", Emails(2));
            service.Delete(declined);
            // The second Delete hits an id that is already gone and must not throw.
            service.Delete(declined);

            Assert.Null(service.Load(declined));
            Assert.Null(new ConversionCheckpointService().FindIncomplete());
        }

        [Fact]
        public void A_corrupt_checkpoint_file_is_passed_over()
        {
            var service = new ConversionCheckpointService();
            string id = service.Begin("/mail/a.mbox", "/out", "Subject + Date", Emails(3));
            // An unreadable file beside the valid checkpoint must be skipped rather than ending
            // the search.
            File.WriteAllText(Path.Combine(Folder, "broken.json"), "{ not json");

            Assert.Equal(id, new ConversionCheckpointService().FindIncomplete().Id);
        }
    }
}
