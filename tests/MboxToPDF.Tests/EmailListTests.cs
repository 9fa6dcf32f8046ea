/*
 * Loads the five-message sample through the real parser into an EmailListViewModel and checks how
 * the list searches, sorts, filters by date, selects a range with shift-click, jumps by ordinal
 * and drops a removed file's emails. One further test drives the SidebarViewModel file list and
 * its three-state select-all, and the last checks NaturalSortComparer on reply-prefixed subjects.
 * Each list test builds its own view model through LoadSample, so no selection or filter state
 * crosses tests. The assertions lean on the sample's content: five emails from one file, one of
 * them undated and one whose subject contains "report".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// Browsing the list of the emails a file was parsed into.
    /// </summary>
    public class EmailListTests
    {
        /// <summary>
        /// Returns both the view model and the parsed list, which is in file order, so a test can
        /// compare what the list displays (newest first) with what the parser produced.
        /// </summary>
        private static async Task<(EmailListViewModel list, List<EmailItem> emails)> LoadSample()
        {
            string path = TestSupport.WriteSampleMbox();
            var emails = (await new MboxParserService().ParseAsync(path)).Emails;
            var list = new EmailListViewModel();
            list.AppendEmails(emails);
            return (list, emails);
        }

        [Fact]
        public async Task Search_sort_and_date_filter_narrow_and_order_the_list()
        {
            var (list, emails) = await LoadSample();
            // With no search or date filter set, all five sample emails pass the filter.
            Assert.Equal(5, list.TotalFilteredEmails);
            // Newest first by default; the undated email sorts last.
            Assert.Equal("Café menu", list.DisplayedEmails[0].Subject);
            // The undated email carries DateTime.MinValue, so a newest-first sort puts it at the
            // bottom.
            Assert.Equal(DateTime.MinValue, list.DisplayedEmails[4].Date);

            // The upper-case query still finds "Report attached", so the search is expected to
            // ignore case.
            list.SearchText = "REPORT";
            Assert.Equal("Report attached", Assert.Single(list.DisplayedEmails).Subject);

            // The search is cleared first, or the sort below would order a single row.
            list.SearchText = "";
            // Sorting by Subject is ascending and alphabetical, which puts "Café menu" before
            // "Labelled" because C comes before L.
            list.SortByCommand.Execute("Subject");
            Assert.Equal(new[] { "Café menu", "Labelled", "No date here", "Plain hello", "Report attached" },
                         list.DisplayedEmails.Select(e => e.Subject));

            // The range is inclusive by day, reversed bounds are swapped, undated emails stay.
            list.ApplyDateFilter(new DateTime(2025, 1, 8), new DateTime(2025, 1, 7));
            // After the swap the range is 7 to 8 January. Only the two emails dated in it stay,
            // plus the undated one, and the earlier Subject sort still orders them.
            Assert.Equal(new[] { "No date here", "Plain hello", "Report attached" },
                         list.DisplayedEmails.Select(e => e.Subject));
        }

        [Fact]
        public async Task Shift_click_checks_a_range_and_check_all_follows_the_rows()
        {
            var (list, _) = await LoadSample();
            // Snapshots the rows so the indexes used below stay fixed even if DisplayedEmails is
            // rebuilt.
            var rows = list.DisplayedEmails.ToList();

            // Anchor at row 1 and shift-click on row 3 checks rows 1 to 3 inclusive. Rows 0 and 4
            // stay unchecked, so AllChecked must read false.
            list.SetRangeAnchor(rows[1]);
            list.ApplyShiftClick(rows[3]);
            Assert.Equal(new[] { false, true, true, true, false }, rows.Select(e => e.IsSelected));
            Assert.False(list.AllChecked);

            // Shrinking the range unchecks what fell out of it.
            list.ApplyShiftClick(rows[2]);
            // Only rows 1 to 2 remain checked, because the earlier click had checked row 3.
            Assert.Equal(new[] { false, true, true, false, false }, rows.Select(e => e.IsSelected));

            // Setting AllChecked checks every displayed row, whatever the range held.
            list.AllChecked = true;
            Assert.All(rows, e => Assert.True(e.IsSelected));

            // A range built in the longer all-files view is dropped when the view narrows again.
            list.AppendEmails(new[] { TestSupport.LoadedEmail("Other file", source: "/mail/Other.mbox") });
            // Narrows the list to the sample file, so the combined view toggled below is the only
            // way to see all six emails.
            list.FilterBySource(rows[0].SourceFilePath);
            list.ShowCombinedEmails = true;
            list.SetRangeAnchor(list.DisplayedEmails[0]);
            // This range spans indexes 0 to 5 of the six-row combined view, one more row than the
            // narrowed view has.
            list.ApplyShiftClick(list.DisplayedEmails[5]);
            list.ShowCombinedEmails = false;
            // Back in the five-row view, this click must not reuse the stale six-row range. The
            // test needs row 1 to end checked and the call to complete without throwing.
            list.ApplyShiftClick(list.DisplayedEmails[1]);
            Assert.True(list.DisplayedEmails[1].IsSelected);
        }

        [Fact]
        public async Task Jump_buttons_move_through_the_list_and_removing_a_file_drops_its_emails()
        {
            var (list, emails) = await LoadSample();
            // The ordinal is 1-based, so 4 selects the fourth displayed row, index 3.
            list.GoToEmailOrdinalCommand.Execute(4);
            Assert.Same(list.DisplayedEmails[3], list.SelectedEmail);
            // With five emails and ordinal 4 active, the page buttons form a three-wide window 3,
            // 4, 5 around the active number.
            Assert.Equal(new[] { 3, 4, 5 }, list.PageButtons.Select(b => b.PageNumber));
            Assert.True(list.PageButtons.Single(b => b.PageNumber == 4).IsActive);

            // All sample emails share one source path, so removing it empties the list and clears
            // the selection too.
            list.RemoveEmailsFromSource(emails[0].SourceFilePath);
            Assert.True(list.IsEmpty);
            Assert.Null(list.SelectedEmail);
        }

        [Fact]
        public void Sidebar_select_all_checks_every_file_and_shows_a_mixed_state()
        {
            var sidebar = new SidebarViewModel();
            var selected = new List<string>();
            // The event hands over a path string, so a method group collects each path the sidebar
            // announces.
            sidebar.MboxFileSelected += selected.Add;
            sidebar.AddMboxFile("/mail/a.mbox", 3);
            sidebar.AddMboxFile("/mail/b.mbox", 2);
            // This path differs from the one before only in letter case. It is expected to be a
            // duplicate: no third folder and no selection event.
            sidebar.AddMboxFile("/mail/B.MBOX", 2);

            Assert.Equal(2, sidebar.Folders.Count);
            Assert.Equal(new[] { "/mail/a.mbox", "/mail/b.mbox" }, selected);

            // SelectAllChecked is a nullable bool, and true checks every folder.
            sidebar.SelectAllChecked = true;
            Assert.All(sidebar.Folders, f => Assert.True(f.IsChecked));

            sidebar.Folders[0].IsChecked = false;
            // Once only some folders are checked, the select-all reads null for the mixed state,
            // and GetCheckedFilePaths lists just the checked ones.
            Assert.Null(sidebar.SelectAllChecked);
            Assert.Equal(new[] { "/mail/b.mbox" }, sidebar.GetCheckedFilePaths());

            string removed = null;
            sidebar.MboxFileRemoveRequested += p => removed = p;
            // The remove command raises MboxFileRemoveRequested with the folder's path. Afterwards
            // select-all is expected to read false, not null.
            sidebar.RemoveMboxFileCommand.Execute(sidebar.Folders[1]);
            Assert.Equal("/mail/b.mbox", removed);
            Assert.Equal(false, sidebar.SelectAllChecked);
        }

        [Fact]
        public void Natural_sort_compares_numbers_by_value_and_ignores_reply_prefixes()
        {
            var subjects = new List<string> { "RE: 100 proposal", "13 proposal", "Fwd: re:2 proposal", "proposal" };
            // Reply and forward prefixes are ignored in any case and even stacked, and digit runs
            // compare by value (2 < 13 < 100). The subject that starts with a letter sorts after
            // those starting with digits.
            subjects.Sort(NaturalSortComparer.Instance);
            Assert.Equal(new[] { "Fwd: re:2 proposal", "13 proposal", "RE: 100 proposal", "proposal" }, subjects);
        }
    }
}
