using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaVo.Desktop.Tests;

/// <summary>
/// A real MainForm on the test's thread: private members reached by reflection, the message loop
/// pumped until an action ends, and the form's dialogs answered as a user would.
/// </summary>
public sealed class Ui : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly System.Windows.Forms.Timer _answerer = new() { Interval = 50 };

    public MainForm Form { get; }
    /// <summary>Every message box's text, in order.</summary>
    public List<string> Messages { get; } = [];
    /// <summary>What OK/Cancel questions are answered.</summary>
    public bool Confirm { get; set; } = true;
    /// <summary>Answers to the text prompts and the save dialog, in order; null cancels one.</summary>
    public Queue<string?> Answers { get; } = new();
    /// <summary>The other dialogs the form opened (purchases, campaign detail), read before they are closed.</summary>
    public List<Dialog> Dialogs { get; } = [];

    public sealed class Dialog(string title, string[] labels, string[][] rows)
    {
        public string Title => title;
        public string[] Labels => labels;
        public string[][] Rows => rows;
    }

    private readonly bool _greek = L.Greek;

    /// <summary>The form is built in English, so that the tests read the table's keys.</summary>
    public Ui(string serverUrl, string? apiKey = null)
    {
        L.Greek = false;
        Form = new MainForm(new Api(new ClientSettings(serverUrl, apiKey)));
        _answerer.Tick += (_, _) => Answer();
        _answerer.Start();
    }

    private void Answer()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
        {
            if (f.GetType().Name == "MessageBoxForm")
            {
                Messages.Add((string)f.GetType().GetField("msgbox_text", Any)!.GetValue(f)!);
                var buttons = (MessageBoxButtons)f.GetType().GetField("msgbox_buttons", Any)!.GetValue(f)!;
                f.DialogResult = buttons == MessageBoxButtons.OK || Confirm ? DialogResult.OK : DialogResult.Cancel;
            }
            else if (f.AcceptButton is Button ok)
            {
                // A prompt, or the save dialog: the answer goes into its text or file name box.
                if (Answers.Dequeue() is not { } answer) { f.DialogResult = DialogResult.Cancel; continue; }
                All<Control>(f).First(c => c is TextBox or ComboBox { DropDownStyle: ComboBoxStyle.DropDown }).Text = answer;
                Click(ok);
            }
            else if (f.Modal)
            {
                Dialogs.Add(new Dialog(f.Text, [.. All<Label>(f).Select(l => l.Text)],
                    [.. All<ListView>(f).Single().Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray())]));
                f.Close();
            }
        }
    }

    public static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(All<T>(c)));

    /// <summary>Clicks the form's button with this text, as the user would, and pumps until the condition holds.</summary>
    public void Press(string text, Func<bool> until)
    {
        Click(All<Button>(Form).First(b => b.Text == text));
        Until(until);
    }

    public static void Click(Control control) => typeof(Control).GetMethod("OnClick", Any)!.Invoke(control, [EventArgs.Empty]);

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Any)!.GetValue(Form)!;

    public object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, Any)!.Invoke(Form, args);

    /// <summary>Runs a private async method of the form, as its button would, and waits for it.</summary>
    public void Do(string method, params object?[] args) => Wait((Task)Call(method, args)!);

    /// <summary>Raises a handler of the form (async void ones included) and pumps until the condition holds.</summary>
    public void Click(string handler, Func<bool> until, object? sender = null)
    {
        Call(handler, sender, EventArgs.Empty);
        Until(until);
    }

    public void Wait(Task task)
    {
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Pumps the message loop for a while, for work that leaves nothing to wait on.</summary>
    public void Pause(int milliseconds)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        Until(() => DateTime.UtcNow > end);
    }

    public void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The form did not get there in time. Messages: " + string.Join(" | ", Messages));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        _answerer.Dispose();
        Form.Dispose();
        L.Greek = _greek;
    }
}
