/*
 * Builds a HistorySection and drives its WinForms ListBox, context menu and checkbox directly. The
 * test checks error filtering, selection of an added item, and that starring and the starred
 * filter keep the current selection.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using SWF = System.Windows.Forms;

namespace BrateLin.Tests
{
    public class HistorySectionTests
    {
        /// <summary>
        /// Yields the control and all its descendants depth-first, so child controls can be found
        /// by type without knowing the layout.
        /// </summary>
        internal static IEnumerable<SWF.Control> All(SWF.Control control) =>
            new[] { control }.Concat(control.Controls.Cast<SWF.Control>().SelectMany(All));

        [Fact]
        public void FiltersErrorsSelectsNewItemsAndKeepsTheSelectionWhenStarring()
        {
            TestHost.Ui(() =>
            {
                var history = new HistorySection();
                var list = All(history.NativeControl).OfType<SWF.ListBox>().Single();
                var done = new ResultHistoryItem { Id = "1", Prompt = "villa at dusk" };
                var failed = new ResultHistoryItem { Id = "2", Prompt = "villa at night", ErrorMessage = "failed" };
                history.ReplaceItems(new[] { done, failed });
                // Items with an ErrorMessage stay hidden until ShowErrors is set: 1 of 2 rows,
                // then both.
                Assert.Equal(1, list.Items.Count);
                history.ShowErrors = true;
                Assert.Equal(2, list.Items.Count);

                var added = new ResultHistoryItem { Id = "3", Prompt = "courtyard" };
                history.AddItem(added);
                Assert.Same(added, history.SelectedItem);

                // The starred item proves index 1 is done, so the added item was listed at the
                // top.
                list.SelectedIndex = 1;
                list.ContextMenuStrip.Items.Cast<SWF.ToolStripItem>().Single(i => i.Text == "Star / Unstar").PerformClick();
                Assert.True(done.IsStarred);
                Assert.Same(done, history.SelectedItem);

                // The only checkbox filters to starred rows. Only done is starred, so one row
                // remains and stays selected.
                All(history.NativeControl).OfType<SWF.CheckBox>().Single().Checked = true;
                Assert.Equal(1, list.Items.Count);
                Assert.Same(done, history.SelectedItem);
                return 0;
            });
        }
    }
}
