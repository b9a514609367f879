using System.Drawing;
using System.Windows.Forms;

namespace ValsaVo.Desktop;

/// <summary>A closed multi-select ("dropdown of checks") drawn in Theme.
/// Opens a borderless list in a flat popup; checked items are the whole selection; empty means "All".</summary>
public sealed class MultiPick : Control
{
 // Modern Greek collation ignoring accents and case.
 static readonly StringComparer GreekOrder = StringComparer.Create(
  new System.Globalization.CultureInfo("el-GR"), System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace);

 List<string> _items = [];
 /// <summary>
 /// Ordinal matching, so a pick must equal an item exactly, even though sorting ignores case and
 /// accents.
 /// </summary>
 readonly HashSet<string> _sel = new(StringComparer.Ordinal);
 readonly ToolTip _tip = new();
 public event EventHandler? Changed;

 public MultiPick(int width)
 {
  SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
  Width = width;
  TabStop = true;
  Cursor = Cursors.Hand;
  Font = Theme.Body;
  // 3 px on every side (the field's margin).
  Margin = new Padding(3);
 }

 // Mono's Control has no DeviceDpi; the screen's DPI is read from the control's own graphics.
 int DeviceDpi { get { using var g = CreateGraphics(); return (int)g.DpiX; } }

 public int ItemCount => _items.Count;
 /// <summary>
 /// Null means no filter. Otherwise picks are joined by newlines in list order, and any pick not in
 /// the items comes last.
 /// </summary>
 public string? Value => _sel.Count == 0 ? null :
  string.Join('\n', _items.Where(_sel.Contains).Concat(_sel.Where(s => !_items.Contains(s))));

 public void SetItems(IEnumerable<string> items)
 {
  // Distinct is ordinal here, so entries that differ only by case or accent stay as separate rows,
  // sorted next to each other.
  _items = items.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().Order(GreekOrder).ToList();
  var have = _items.ToHashSet(StringComparer.Ordinal);
  // Picks that are no longer in the items are dropped, and Changed fires only when something was
  // actually removed.
  if (_sel.RemoveWhere(s => !have.Contains(s)) > 0) Changed?.Invoke(this, EventArgs.Empty);
  Refresh();
 }

 public void Clear()
 {
  if (_sel.Count == 0) return;
  _sel.Clear();
  Refresh();
  Changed?.Invoke(this, EventArgs.Empty);
 }

 string Display => _sel.Count switch { 0 => L.T("(All)"), 1 => _sel.First(), var n => L.F("{0} selected", n) };

 void Refresh()
 {
  Invalidate();
  // The tooltip appears only for two or more picks and lists at most 30, since a single pick
  // already shows in the field.
  _tip.SetToolTip(this, _sel.Count > 1 ? string.Join('\n', _items.Where(_sel.Contains).Take(30)) + (_sel.Count > 30 ? "\n…" : "") : null);
 }

 protected override void OnFontChanged(EventArgs e)
 {
  base.OnFontChanged(e);
  // This leaves 5 px above and below the text. For example, a 15 px font gives a 25 px tall field.
  Height = Font.Height + 10;
 }

 protected override void OnPaint(PaintEventArgs e)
 {
  var g = e.Graphics;
  var r = ClientRectangle;
  // A bordered ComboBox, not a flat field. Border set straight so the accent can pick out focus.
  g.Clear(Enabled ? Color.White : Theme.Strip);
  using (var pen = new Pen(Focused ? Theme.Accent : _sel.Count > 0 ? Theme.BrandBorder : Color.FromArgb(0x7A, 0x7A, 0x7A)))
   g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
  // Text stops before the last Height px, which the arrow occupies.
  var rect = new Rectangle(4, 0, r.Width - Height - 4, r.Height);
  TextRenderer.DrawText(g, Display, _sel.Count > 0 ? Theme.Semibold : Font, rect, _sel.Count > 0 ? Theme.Text : Theme.Muted,
   TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
  // Arrow: centred in the last `Height` px.
  var x = r.Width - Height / 2; var cy = r.Height / 2; var h = Math.Max(3, Height / 7);
  using var arrow = new SolidBrush(_sel.Count > 0 ? Theme.Accent : Theme.Text);
  g.FillPolygon(arrow, [new Point(x - h, cy - h / 2), new Point(x + h + 1, cy - h / 2), new Point(x, cy + h / 2 + 1)]);
 }

 // The tooltip is a component of its own, not a child control, so it is released here.
 protected override void Dispose(bool disposing) { if (disposing) _tip.Dispose(); base.Dispose(disposing); }
 protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
 protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
 protected override void OnClick(EventArgs e) { base.OnClick(e); Focus(); Open(); }
 protected override void OnKeyDown(KeyEventArgs e)
 {
  base.OnKeyDown(e);
  if (e.KeyCode is Keys.Enter or Keys.Space or Keys.F4 || (e.KeyCode == Keys.Down && e.Alt)) { e.Handled = true; Open(); }
  // ComboBox parity: ⌫/⌦ on the closed field clears the filter.
  else if (e.KeyCode is Keys.Back or Keys.Delete) { e.Handled = true; Clear(); }
 }
 /// <summary>
 /// Marking Enter and Space as input keys lets OnKeyDown receive them, so they can open the popup.
 /// </summary>
 protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

 protected override AccessibleObject CreateAccessibilityInstance() => new Access(this);
 sealed class Access(MultiPick p) : ControlAccessibleObject(p)
 {
  public override AccessibleRole Role => AccessibleRole.ComboBox;
  public override string Value { get => p.Display; set { } }
  public override string DefaultAction => "Open";
  /// <summary>
  /// Posted through BeginInvoke, so Open runs from the message loop rather than inside the
  /// accessibility call.
  /// </summary>
  public override void DoDefaultAction() => p.BeginInvoke(p.Open);
 }

 void Open()
 {
  // At 144 DPI the scale is 1.5, so the 340 px minimum width becomes 510.
  var scale = DeviceDpi / 96f;
  int Scaled(int v) => (int)(v * scale);

  // Working copy committed on OK; clicking away discards, like a dropdown closing.
  var work = _sel.Count == 0 ? _items.ToHashSet(StringComparer.Ordinal) : new HashSet<string>(_sel, StringComparer.Ordinal);
  List<string> visible = _items;
  Form f = new()
  {
   FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
   StartPosition = FormStartPosition.Manual, KeyPreview = true,
   Size = new(Math.Max(Width, Scaled(340)), Scaled(420)), Font = Font,
   BackColor = Theme.Border, Padding = new(1),
  };
  var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(Scaled(8)) };
  TextBox search = new() { Dock = DockStyle.Top, PlaceholderText = L.T("search") };
  CheckBox all = new() { Dock = DockStyle.Top, Text = L.T("(Select all)"), AutoSize = false, Height = Scaled(28), ThreeState = false, AutoCheck = false };
  CheckedListBox list = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
  var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new(0, Scaled(6), 0, 0) };
  var okBtn = new Button { Text = "OK", Width = Scaled(80), Tag = "primary" };
  var cancel = new Button { Text = L.T("Cancel"), Width = Scaled(80) };
  var clear = new Button { Text = L.T("Clear filter"), AutoSize = true, Enabled = _sel.Count > 0 };
  buttons.Controls.AddRange([cancel, okBtn, clear]);
  // Docking lays out from the last control added, so search goes at the top, then the spacer and
  // header, and the list fills what remains.
  body.Controls.AddRange([list, all, new Panel { Dock = DockStyle.Top, Height = Scaled(6) }, search, buttons]);
  f.Controls.Add(body);
  Theme.Apply(f, DeviceDpi);

  // While set, ItemCheck ignores the changes, so ticks made by code never alter work.
  var filling = false;
  void Fill()
  {
   filling = true;
   var q = search.Text.Trim();
   // Filtered rows all show as checked while (and only while) searching.
   visible = q.Length == 0 ? _items : _items.Where(i => MainForm.Matches(i, q)).ToList();
   list.BeginUpdate();
   list.Items.Clear();
   foreach (var i in visible) list.Items.Add(i, q.Length > 0 || work.Contains(i));
   list.EndUpdate();
   filling = false;
   SyncAll();
  }

  void SyncAll()
  {
   filling = true;
   all.CheckState = list.CheckedItems.Count == 0 ? CheckState.Unchecked
    : list.CheckedItems.Count == list.Items.Count ? CheckState.Checked : CheckState.Indeterminate;
   okBtn.Enabled = list.CheckedItems.Count > 0;
   filling = false;
  }

  list.ItemCheck += (_, e) =>
  {
   if (filling) return;  // runs before the state applies, so read e.NewValue
   var item = (string)list.Items[e.Index];
   if (e.NewValue == CheckState.Checked) work.Add(item); else work.Remove(item);
   // CheckedItems is not updated yet at this point, so the header and OK state are refreshed
   // afterwards.
   f.BeginInvoke(SyncAll);
  };
  // An indeterminate header means "some are checked" either way, so the first click checks all.
  // The header does not tick itself, so the click reads the state from before it.
  all.Click += (_, _) =>
  {
   var check = all.CheckState != CheckState.Checked;
   if (all.CheckState == CheckState.Indeterminate) { all.CheckState = CheckState.Checked; check = true; }
   filling = true;
   list.BeginUpdate();
   for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, check);
   list.EndUpdate();
   foreach (var i in visible) if (check) work.Add(i); else work.Remove(i);  // hidden picks survive a filter
   filling = false;
   SyncAll();
  };
  search.TextChanged += (_, _) => Fill();
  // `work` holds the whole selection, hidden filtered-out picks included.
  void Commit(HashSet<string> chosen)
  {
   // Everything ticked collapses back to "no filter".
   var sel = chosen.Count == 0 || (chosen.Count >= _items.Count && _items.All(chosen.Contains)) ? new HashSet<string>() : chosen;
   // Changed fires only when the selection really differs.
   if (!_sel.SetEquals(sel))
   {
    _sel.Clear();
    _sel.UnionWith(sel);
    Refresh();
    Changed?.Invoke(this, EventArgs.Empty);
   }
   f.Close();
  }

  // While searching, only the ticked visible rows become the selection. Otherwise work is used,
  // including picks hidden by an earlier filter.
  okBtn.Click += (_, _) => Commit(search.Text.Trim().Length > 0 ? list.CheckedItems.Cast<string>().ToHashSet(StringComparer.Ordinal) : work);
  cancel.Click += (_, _) => f.Close();
  // An empty set commits as "All".
  clear.Click += (_, _) => Commit([]);
  f.KeyDown += (_, e) =>
  {
   // KeyPreview lets the popup see Esc and Enter before the focused child does. Enter is acted on
   // only while something is ticked.
   if (e.KeyCode == Keys.Escape) { e.Handled = true; f.Close(); }
   else if (e.KeyCode == Keys.Enter && okBtn.Enabled) { e.Handled = true; e.SuppressKeyPress = true; okBtn.PerformClick(); }
  };
  var wasActive = false;
  var closing = false;
  f.Activated += (_, _) => wasActive = true;
  // A Deactivate before the first activation is ignored, and closing stops a second Close.
  f.Deactivate += (_, _) => { if (wasActive && !closing) { closing = true; f.Close(); } };
  Fill();
  var area = Screen.FromControl(this).WorkingArea;
  var at = PointToScreen(new Point(0, Height));
  if (at.Y + f.Height > area.Bottom) at.Y = PointToScreen(Point.Empty).Y - f.Height;  // flip above near the bottom edge
  // Clamped so the popup stays within the screen's working area horizontally.
  at.X = Math.Max(area.Left, Math.Min(at.X, area.Right - f.Width));
  f.Location = at;
  f.Shown += (_, _) => search.Focus();
  // FindForm must return a form, so the control has to be placed on one before it opens.
  f.Show(FindForm()!);
 }
}
