// Stand-in for the Eto platform that Rhino supplies: control handlers that hold the controls' state
// (text, images, items, selection, visibility, size, children) in memory and raise the events a
// user's action would.
using System;
using System.Collections.Generic;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// Control handlers keep each control's state in their own fields and properties, in memory only.
  /// The Size, Enabled, Text, SelectedIndex and Checked setters raise the widget's change callback,
  /// and only when the value actually differs. Layout, focus, invalidation and mouse capture do
  /// nothing, while screen coordinates, drag and drop, gestures and grid editing throw
  /// NotSupportedException. FormHandler.Show and Close keep HeadlessPlatform.Windows in step with
  /// the window's visibility, locking that list.
  /// </summary>
  abstract class ControlHandler<TWidget> : WidgetHandler<TWidget>, Control.IHandler, IContextMenuHost where TWidget : Control
  {
    Size size = new Size(-1, -1);
    bool enabled = true;

    protected Control.ICallback ControlCallback => (Control.ICallback)Callback;

    public Size Size
    {
      get => size;
      set
      {
        if (size == value) return;
        size = value;
        ControlCallback.OnSizeChanged(Widget, EventArgs.Empty);
      }
    }
    public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
    public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
    public bool Enabled
    {
      get => enabled;
      set
      {
        if (enabled == value) return;
        enabled = value;
        ControlCallback.OnEnabledChanged(Widget, EventArgs.Empty);
      }
    }
    public bool Visible { get; set; } = true;
    public Point Location { get; set; }
    public Color BackgroundColor { get; set; }
    public string ToolTip { get; set; }
    public Cursor Cursor { get; set; }
    public ContextMenu ContextMenu { get; set; }
    public int TabIndex { get; set; }
    public bool TabStop { get; set; } = true;
    public bool AllowDrop { get; set; }
    /// <summary>
    /// HasFocus stays false and Focus does nothing, so focus is never tracked, whereas Eto's real
    /// platforms report actual keyboard focus.
    /// </summary>
    public bool HasFocus => false;
    public bool IsMouseCaptured => false;
    public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
    public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
    /// <summary>
    /// Returns the stored Size instead of measuring any content, so a control that was never sized
    /// gives (-1, -1).
    /// </summary>
    public SizeF GetPreferredSize(SizeF availableSize) => Size;
    public Window GetNativeParentWindow() => null;
    public void Invalidate(bool invalidateChildren) { }
    public void Invalidate(Rectangle rect, bool invalidateChildren) { }
    public void SuspendLayout() { }
    public void ResumeLayout() { }
    public void UpdateLayout() { }
    public void Focus() { }
    public void OnPreLoad(EventArgs e) { }
    public void OnLoad(EventArgs e) { }
    public void OnLoadComplete(EventArgs e) { }
    public void OnUnLoad(EventArgs e) { }
    public void SetParent(Container oldParent, Container newParent) { }
    public void MapPlatformCommand(string systemCommand, Command command) { }
    public bool CaptureMouse() => false;
    public void ReleaseMouseCapture() { }
    public PointF PointFromScreen(PointF point) => throw new NotSupportedException();
    public PointF PointToScreen(PointF point) => throw new NotSupportedException();
    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) => throw new NotSupportedException();
    public void AddGesture(Gesture item) => throw new NotSupportedException();
    public void ClearGestures() { }
    public void RemoveGesture(Gesture item) { }
  }

  abstract class TextControlHandler<TWidget> : ControlHandler<TWidget> where TWidget : TextControl
  {
    string text;
    Font font;

    public string Text
    {
      get => text;
      set
      {
        if (text == value) return;
        text = value;
        ((TextControl.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty);
      }
    }
    public Color TextColor { get; set; }
    public Font Font { get => font ?? (font = new Font(SystemFont.Default)); set => font = value; }
    public bool UseMnemonic { get; set; }
    public bool AlwaysShowMnemonic { get; set; }
  }

  class LabelHandler : TextControlHandler<Label>, Label.IHandler
  {
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextTrimming Trimming { get; set; }
  }

  class ButtonHandler : TextControlHandler<Button>, Button.IHandler
  {
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public bool ImageNextToText { get; set; }
    public Size MinimumSize { get; set; }
  }

  class ImageViewHandler : ControlHandler<ImageView>, ImageView.IHandler
  {
    public Image Image { get; set; }
  }

  class SpinnerHandler : ControlHandler<Spinner>, Spinner.IHandler { }

  class DropDownHandler : ControlHandler<DropDown>, DropDown.IHandler
  {
    IEnumerable<object> dataStore;
    int selectedIndex = -1;

    public IEnumerable<object> DataStore
    {
      get => dataStore;
      set
      {
        dataStore = value;
        SelectedIndex = -1;
      }
    }
    public int SelectedIndex
    {
      get => selectedIndex;
      set
      {
        if (selectedIndex == value) return;
        selectedIndex = value;
        ((ListControl.ICallback)Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
      }
    }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
    public IIndirectBinding<string> ItemTextBinding { get; set; }
    public IIndirectBinding<string> ItemKeyBinding { get; set; }
    public bool ShowBorder { get; set; } = true;
  }

  class GridViewHandler : ControlHandler<GridView>, GridView.IHandler
  {
    readonly SortedSet<int> selected = new SortedSet<int>();
    IEnumerable<object> dataStore;

    public IEnumerable<object> DataStore
    {
      get => dataStore;
      set
      {
        dataStore = value;
        selected.Clear();
      }
    }
    public IEnumerable<object> SelectedItems => selected.Select(i => dataStore.ElementAt(i)).ToList();
    public IEnumerable<int> SelectedRows
    {
      get => selected.ToList();
      set
      {
        selected.Clear();
        selected.UnionWith(value);
      }
    }
    /// <summary>
    /// SelectRow, UnselectRow, SelectAll, SelectedRows and the DataStore setter change the
    /// selection set without raising SelectionChanged.
    /// </summary>
    public void SelectRow(int row) => selected.Add(row);
    public void UnselectRow(int row) => selected.Remove(row);
    public void SelectAll() => selected.UnionWith(Enumerable.Range(0, dataStore?.Count() ?? 0));
    public void UnselectAll() => selected.Clear();
    public void ReloadData(IEnumerable<int> rows) { }
    public void ScrollToRow(int row) { }
    public bool ShowHeader { get; set; } = true;
    public int RowHeight { get; set; }
    public bool AllowColumnReordering { get; set; }
    public bool AllowMultipleSelection { get; set; }
    public bool AllowEmptySelection { get; set; } = true;
    public GridLines GridLines { get; set; }
    public BorderType Border { get; set; }
    public bool IsEditing => false;
    public void BeginEdit(int row, int column) => throw new NotSupportedException();
    public bool CommitEdit() => throw new NotSupportedException();
    public bool CancelEdit() => throw new NotSupportedException();
    public GridCell GetCellAt(PointF location) => throw new NotSupportedException();
    public GridViewDragInfo GetDragInfo(DragEventArgs args) => throw new NotSupportedException();
  }

  class GridColumnHandler : WidgetHandler<GridColumn>, GridColumn.IHandler
  {
    public string HeaderText { get; set; }
    public bool Resizable { get; set; } = true;
    public bool Sortable { get; set; }
    public bool AutoSize { get; set; } = true;
    public int Width { get; set; } = -1;
    public Cell DataCell { get; set; }
    public bool Editable { get; set; }
    public bool Visible { get; set; } = true;
    public bool Expand { get; set; }
    public TextAlignment HeaderTextAlignment { get; set; }
    public int MinWidth { get; set; }
    public int MaxWidth { get; set; } = int.MaxValue;
    public int DisplayIndex { get; set; }
    public string HeaderToolTip { get; set; }
    public IIndirectBinding<string> CellToolTipBinding { get; set; }
  }

  class TextBoxCellHandler : WidgetHandler<TextBoxCell>, TextBoxCell.IHandler
  {
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public AutoSelectMode AutoSelectMode { get; set; }
  }

  abstract class ContainerHandler<TWidget> : ControlHandler<TWidget> where TWidget : Container
  {
    public Size ClientSize { get => Size; set => Size = value; }
    public bool RecurseToChildren => true;
    public override IEnumerable<Control> VisualControls => Widget.Controls;
  }

  class PanelHandler<TWidget> : ContainerHandler<TWidget>, Panel.IHandler where TWidget : Panel
  {
    public Control Content { get; set; }
    public Padding Padding { get; set; }
    public Size MinimumSize { get; set; }
  }

  class ScrollableHandler : PanelHandler<Scrollable>, Scrollable.IHandler
  {
    public Point ScrollPosition { get; set; }
    public Size ScrollSize { get; set; }
    public BorderType Border { get; set; }
    public Rectangle VisibleRect => new Rectangle(ScrollPosition, ClientSize);
    public bool ExpandContentWidth { get; set; } = true;
    public bool ExpandContentHeight { get; set; } = true;
    public float MinimumZoom { get; set; } = 1;
    public float MaximumZoom { get; set; } = 1;
    public float Zoom { get; set; } = 1;
    public void UpdateScrollSizes() { }
  }

  class TableLayoutHandler : ContainerHandler<TableLayout>, TableLayout.IHandler
  {
    bool[] columnScale = new bool[0], rowScale = new bool[0];

    public Size Spacing { get; set; }
    public Padding Padding { get; set; }
    public void CreateControl(int columns, int rows)
    {
      columnScale = new bool[columns];
      rowScale = new bool[rows];
    }
    public bool GetColumnScale(int column) => columnScale[column];
    public void SetColumnScale(int column, bool scale) => columnScale[column] = scale;
    public bool GetRowScale(int row) => rowScale[row];
    public void SetRowScale(int row, bool scale) => rowScale[row] = scale;
    // Cell positions are kept by TableLayout itself (its Rows); the handler has no layout to redo.
    public void Add(Control control, int x, int y) { }
    public void Move(Control control, int x, int y) { }
    public void Remove(Control control) { }
    public void Update() { }
  }

  /// <summary>A window: Show makes it visible, lists it in HeadlessPlatform.Windows and raises Shown; Close raises Closing, then Closed.</summary>
  class FormHandler : PanelHandler<Form>, Form.IHandler
  {
    WindowState windowState;
    Rectangle? restoreBounds;

    public FormHandler() { Visible = false; }

    Window.ICallback WindowCallback => (Window.ICallback)Callback;

    public void Show()
    {
      Visible = true;
      lock (HeadlessPlatform.Windows) if (!HeadlessPlatform.Windows.Contains(Widget)) HeadlessPlatform.Windows.Add(Widget);
      ControlCallback.OnShown(Widget, EventArgs.Empty);
    }

    public void Close()
    {
      var e = new CancelEventArgs();
      WindowCallback.OnClosing(Widget, e);
      if (e.Cancel) return;
      Visible = false;
      lock (HeadlessPlatform.Windows) HeadlessPlatform.Windows.Remove(Widget);
      WindowCallback.OnClosed(Widget, EventArgs.Empty);
    }

    public WindowState WindowState
    {
      get => windowState;
      set
      {
        if (windowState == value) return;
        // A maximized window fills the screen (1280x1024, xvfb-run's); leaving that state brings back its bounds before.
        if (value == WindowState.Maximized) { restoreBounds = restoreBounds ?? Bounds; Bounds = new Rectangle(0, 0, 1280, 1024); }
        else if (restoreBounds is Rectangle before) { restoreBounds = null; Bounds = before; }
        windowState = value;
        WindowCallback.OnWindowStateChanged(Widget, EventArgs.Empty);
      }
    }
    public Rectangle Bounds
    {
      get => new Rectangle(Location, Size);
      set { Location = value.Location; Size = value.Size; }
    }
    public Rectangle RestoreBounds => restoreBounds ?? Bounds;
    public string Title { get; set; }
    public Icon Icon { get; set; }
    public ToolBar ToolBar { get; set; }
    public MenuBar Menu { get; set; }
    public double Opacity { get; set; } = 1;
    public bool Resizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Closeable { get; set; } = true;
    public bool ShowInTaskbar { get; set; } = true;
    public bool Topmost { get; set; }
    public WindowStyle WindowStyle { get; set; }
    public bool MovableByWindowBackground { get; set; }
    public bool AutoSize { get; set; }
    public bool ShowActivated { get; set; } = true;
    public bool CanFocus { get; set; } = true;
    /// <summary>
    /// Fixed at 1, where a window on a real platform reports the scale of its screen.
    /// </summary>
    public float LogicalPixelSize => 1;
    public Screen Screen => throw new NotSupportedException();
    public void BringToFront() { }
    public void SendToBack() { }
    public void SetOwner(Window owner) { }
  }

  class ContextMenuHandler : WidgetHandler<ContextMenu>, ContextMenu.IHandler
  {
    public ContextMenuSystemItems IncludeSystemItems { get; set; }
    // The items are kept by the ContextMenu's Items collection.
    public void AddMenu(int index, MenuItem item) { }
    public void RemoveMenu(MenuItem item) { }
    public void Clear() { }
    /// <summary>
    /// No menu appears and no item is chosen; Show only records the menu so it can be inspected
    /// later.
    /// </summary>
    public void Show(Control relativeTo, PointF? location) => HeadlessPlatform.LastMenu = Widget;
  }

  class CheckMenuItemHandler : WidgetHandler<CheckMenuItem>, CheckMenuItem.IHandler
  {
    bool isChecked;

    public bool Checked
    {
      get => isChecked;
      set
      {
        if (isChecked == value) return;
        isChecked = value;
        ((CheckMenuItem.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty);
      }
    }
    public string Text { get; set; }
    public string ToolTip { get; set; }
    public Keys Shortcut { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public void CreateFromCommand(Command command) { }
  }

  class CursorHandler : WidgetHandler<Cursor>, Cursor.IHandler
  {
    public CursorType Type { get; private set; }
    public void Create(CursorType type) => Type = type;
    public void Create(Image image, PointF hotspot) => throw new NotSupportedException();
    public void Create(string fileName) => throw new NotSupportedException();
    public void Create(System.IO.Stream stream) => throw new NotSupportedException();
  }
}
