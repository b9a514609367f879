namespace ValsaVo.Desktop;

public sealed partial class MainForm : Form
{
 EventHandler NewGroup(Func<Group, Task> act) => async (_, _) => await Run(async () =>
 {
  // Create the group first, then hand off to the same action Edit uses.
  var name = Prompt(L.T("New group"), L.T("Group name:"), "");
  if (name is { Length: > 0 })
  {
   await _api.CreateGroup(name);
   await ReloadGroups();
   // The new group is looked up by name in the reloaded list. If no group has that exact name, the
   // edit step is skipped.
   var g = _groups.FirstOrDefault(x => x.Name == name);
   if (g is not null) { await act(g); await ReloadGroups(); }
  }
 });

 EventHandler EditGroup(Group g, Func<Group, Task> act) => async (_, _) => await Run(async () =>
 {
  await act(g);
  await ReloadGroups();
 });
}
