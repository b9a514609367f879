/*
 * Handler objects route the main form's contact and group tab events through a shared reference to
 * the form. Each async void click handler passes a Task-returning method to form.Run. Group edits
 * call the API and then reload groups. Paging and column sorting change the form's page index and
 * sort fields before reloading contacts. The public form and split fields are assigned after
 * construction and are read by every handler.
 */
namespace ValsaVo.Desktop;

public sealed partial class MainForm : Form
{
    private sealed partial class ContactTabHandlers
    {
        public MainForm form = null!;

        internal async void OnPurchasesClick(object? sender, EventArgs e)
        {
            await form.Run(form.ShowPurchases);
        }

        internal async Task GoToPage(int index)
        {
            // Keeps the page within 0..PageCount-1; for example, index 7 with 5 pages becomes 4.
            index = Math.Clamp(index, 0, form.PageCount - 1);
            // Asking for the current page triggers no reload.
            if (index == form._cPageIndex) {
                return;
            }
            form._cPageIndex = index;
            await form.Run(form.ReloadContacts);
        }
    }

    private sealed class GroupTabHandlers
    {
        public MainForm form = null!;
        public SplitContainer split = null!;

        internal async void OnNewGroupClick(object? sender, EventArgs e)
        {
            await form.Run(NewGroup);
        }

        internal async Task NewGroup()
        {
            string? text = form.Prompt(L.T("New group"), L.T("Group name:"), "");
            // Null or empty input creates nothing.
            if (text != null && text.Length > 0) {
                await form._api.CreateGroup(text);
                await form.ReloadGroups();
            }
        }

        internal async void OnRenameGroupClick(object? sender, EventArgs e)
        {
            await form.Run(RenameGroup);
        }

        internal async Task RenameGroup()
        {
            if (form._groupList.SelectedItem is Group group) {
                string? text = form.Prompt(L.T("Rename group"), L.T("Group name:"), group.Name);
                // An unchanged name skips the API call and the reload.
                if (text != null && text.Length > 0 && text != group.Name) {
                    await form._api.RenameGroup(group.Id, text);
                    await form.ReloadGroups();
                }
            }
        }

        internal async void OnDeleteGroupClick(object? sender, EventArgs e)
        {
            await form.Run(DeleteGroup);
        }

        internal async Task DeleteGroup()
        {
            if (form._groupList.SelectedItem is Group group && form.Confirm(L.F("Delete group \"{0}\"? Its contacts stay in Contacts.", group.Name))) {
                await form._api.DeleteGroup(group.Id);
                await form.ReloadGroups();
            }
        }

        internal async void OnRemoveMembersClick(object? sender, EventArgs e)
        {
            await form.Run(RemoveMembers);
        }

        internal async Task RemoveMembers()
        {
            if (form._groupList.SelectedItem is Group group) {
                // Makes one awaited API call per selected member, in order, and reloads the groups
                // once at the end.
                foreach (ListViewItem selectedItem in form._members.SelectedItems) {
                    await form._api.RemoveFromGroup(group.Id, ((Contact)selectedItem.Tag!).Id);
                }
                await form.ReloadGroups();
            }
        }

        internal void OnMessageGroupClick(object? sender, EventArgs e)
        {
            Group? group = form._groupList.SelectedItem as Group;
            if (group != null) {
                // Checks only the entry whose Id matches the selected group and unchecks every
                // other entry in the pick list.
                for (int i = 0; i < form._groupPick.Items.Count; i++) {
                    form._groupPick.SetItemChecked(i, ((Group)form._groupPick.Items[i]).Id == group.Id);
                }
                form._toGroups.Checked = true;
                form._tabs.SelectedIndex = 2;
                form._text.Focus();
            }
        }

        internal async void OnGroupSelected(object? sender, EventArgs e)
        {
            await form.Run(form.ReloadMembers);
        }

        internal void OnSplitLayout(object? sender, LayoutEventArgs e)
        {
            // Tag is a one-time flag, so the splitter is set to 260 only on the first layout wider
            // than 400 and later layouts leave it alone.
            if (split.Width > 400 && split.Tag == null) {
                split.SplitterDistance = 260;
                split.Tag = 1;
            }
        }
    }

    private sealed class ColumnSortClick
    {
        public int column;
        public ContactTabHandlers owner = null!;

        /// <summary>Click to sort; click again to flip. Back to page 1.</summary>
        internal async void OnClick()
        {
            // A second click on the current column flips the direction; a click on a different
            // column always sorts ascending.
            owner.form._cSortDesc = column == owner.form._cSortColumn && !owner.form._cSortDesc;
            owner.form._cSortColumn = column;
            // A new sort order starts again from the first page.
            owner.form._cPageIndex = 0;
            owner.form.ShowSortArrow();
            await owner.form.Run(owner.form.ReloadContacts);
        }
    }

    private sealed partial class GroupMenuAction
    {
        public MainForm form = null!;
        /// <summary>
        /// Nullable, so a menu action may carry no delegate.
        /// </summary>
        public Func<Group, Task>? act;
    }
}
