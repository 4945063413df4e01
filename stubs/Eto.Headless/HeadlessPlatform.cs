// Stand-in for the Eto platform that Rhino supplies: a headless platform whose handlers keep the
// views' state in memory. The Rhino stand-in calls HeadlessPlatform.Init() once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  public class HeadlessPlatform : Platform
  {
    public override string ID => "Headless";

    /// <summary>Text of every message box shown, in order.</summary>
    public static readonly List<string> Messages = new List<string>();

    /// <summary>Answers the next message boxes give; when empty a box answers its default (OK/Yes).</summary>
    public static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();

    /// <summary>The windows shown (Show) and not closed since, in the order they were shown.</summary>
    public static readonly List<Window> Windows = new List<Window>();

    /// <summary>The context menu shown last (ContextMenu.Show).</summary>
    public static ContextMenu LastMenu { get; internal set; }

    /// <summary>Held while an invoked action runs, so UI actions run one at a time.</summary>
    public static readonly object UiLock = new object();

    static Task pending = Task.FromResult(true);
    static readonly object pendingLock = new object();

    public HeadlessPlatform()
    {
      Add<Application.IHandler>(() => new ApplicationHandler());
      Add<MessageBox.IHandler>(() => new MessageBoxHandler());
      Add<Panel.IHandler>(() => new PanelHandler<Panel>());
      Add<Scrollable.IHandler>(() => new ScrollableHandler());
      Add<TableLayout.IHandler>(() => new TableLayoutHandler());
      Add<Form.IHandler>(() => new FormHandler());
      Add<Label.IHandler>(() => new LabelHandler());
      Add<Button.IHandler>(() => new ButtonHandler());
      Add<ImageView.IHandler>(() => new ImageViewHandler());
      Add<DropDown.IHandler>(() => new DropDownHandler());
      Add<Spinner.IHandler>(() => new SpinnerHandler());
      Add<GridView.IHandler>(() => new GridViewHandler());
      Add<GridColumn.IHandler>(() => new GridColumnHandler());
      Add<TextBoxCell.IHandler>(() => new TextBoxCellHandler());
      Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
      Add<CheckMenuItem.IHandler>(() => new CheckMenuItemHandler());
      Add<Cursor.IHandler>(() => new CursorHandler());
      Add<Bitmap.IHandler>(() => new BitmapHandler());
      Add<Icon.IHandler>(() => new IconHandler());
      Add<IconFrame.IHandler>(() => new IconFrameHandler());
      Add<Graphics.IHandler>(() => new GraphicsHandler());
      Add<Font.IHandler>(() => new FontHandler());
      Add<FontFamily.IHandler>(() => new FontFamilyHandler());
      Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
    }

    /// <summary>Makes this the current platform and creates the Application once.</summary>
    public static void Init()
    {
      lock (pendingLock)
      {
        if (!(Instance is HeadlessPlatform))
          Initialize(new HeadlessPlatform());
        if (Application.Instance == null)
          new Application(Instance);
      }
    }

    /// <summary>Raises a control's MouseDown as a press of the primary button would.</summary>
    public static void MouseDown(Control control)
    {
      var callback = (Control.ICallback)((ICallbackSource)control).Callback;
      callback.OnMouseDown(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
    }

    /// <summary>Queues an action as the UI thread would: in order, one at a time.</summary>
    internal static void Post(Action action)
    {
      lock (pendingLock)
        pending = pending.ContinueWith(_ =>
        {
          try { lock (UiLock) action(); }
          catch (Exception ex) { Console.Error.WriteLine("[Eto] " + ex); }
        });
    }

    /// <summary>Waits until every queued (AsyncInvoke) action has run.</summary>
    public static void WaitIdle()
    {
      while (true)
      {
        Task t;
        lock (pendingLock) t = pending;
        t.Wait();
        lock (pendingLock)
          if (t == pending) return;
      }
    }
  }

  class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
  {
    public void Invoke(Action action) { lock (HeadlessPlatform.UiLock) action(); }
    public void AsyncInvoke(Action action) => HeadlessPlatform.Post(action);
    public void RunIteration() => HeadlessPlatform.WaitIdle();
    public void Attach(object context) { }
    public void Run() => throw new NotSupportedException("No main loop without a display.");
    public void Quit() { }
    public void Open(string url) => throw new NotSupportedException();
    public void OnMainFormChanged() { }
    public void Restart() => throw new NotSupportedException();
    public bool QuitIsSupported => false;
    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
    public string BadgeLabel { get; set; }
    public bool IsActive => true;
    public Theme Theme { get; set; }
  }

  class MessageBoxHandler : MessageBox.IHandler
  {
    public string Text { get; set; }
    public string Caption { get; set; }
    public MessageBoxType Type { get; set; }
    public MessageBoxButtons Buttons { get; set; }
    public MessageBoxDefaultButton DefaultButton { get; set; }

    public DialogResult ShowDialog(Control parent)
    {
      lock (HeadlessPlatform.Messages) HeadlessPlatform.Messages.Add(Text);
      Console.WriteLine($"[MessageBox] {Caption}: {Text}");
      lock (HeadlessPlatform.Answers)
        if (HeadlessPlatform.Answers.Count > 0)
          return HeadlessPlatform.Answers.Dequeue();
      switch (DefaultButton)
      {
        case MessageBoxDefaultButton.Yes: return DialogResult.Yes;
        case MessageBoxDefaultButton.No: return DialogResult.No;
        case MessageBoxDefaultButton.Cancel: return DialogResult.Cancel;
      }
      return Buttons == MessageBoxButtons.YesNo || Buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok;
    }
  }
}
