using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// <b>TerminalControl</b> implements an ANSI terminal as a UI control.
    /// <para>Typical usage is that the control is bound to a <see cref="ShellChannel">shell
    /// channel</see>, which opens a connection and provides bidirectional communication with
    /// a remote server or shell.</para>
    /// </summary>
    public class TerminalControl
        : Control
        , ITerminalSession
        , ITerminal
        , IScreenOwner // necessary for WinFormsAdapter
    {
        #region nested types

        #region Async

        delegate void PostingDelegate();

        delegate TResult Func<out TResult, TValue>(TValue source);

        enum AsyncMethod
        {
            Bind = 0,
        }

        #endregion

        /// <summary>
        /// How mouse input is interpreted.
        /// </summary>
        enum MouseMode
        {
            Selection = 0,
            Reporting = 1,
            ForcedSelection = 2,
        }

        #endregion

        #region data

        #region Constants

        /// <summary>
        /// No double-buffering.
        /// </summary>
        private const bool UseDoubleBuffering = false;

        /// <summary>
        /// Background is not painted in WM_PAINT only.
        /// </summary>
        private const bool PaintAllInWmPaint = false;

        private const bool IncludeScreenInCaptures = true;

        private const bool UseAntiAliasing = true;

        private const bool CanvasHandlesSpecialChars = true;

        private const bool SupportsServerResize = false;

        private const bool AllowUserResize = true;

        private const TextSelectionMode DefaultSelectionMode = TextSelectionMode.Standard;

        private const bool DoubleClickSelectsWord = true;

        #endregion

        /// <summary>
        /// Native window handle.
        /// </summary>
        private volatile IntPtr windowHandle;

        /// <summary>
        /// <see cref="ShellChannel"/> lifetime monitor.
        /// </summary>
        private readonly TerminalEmulationAdapter channelMonitor;

        /// <summary>
        /// Screen-related stuff.
        /// </summary>
        private readonly TerminalScreenBuffer view;

        /// <summary>
        /// Script management.
        /// </summary>
        private readonly Scripting scripting;

        /// <summary>
        /// <see cref="TerminalScreen"/> associated with current <see cref="TerminalControl"/>.
        /// </summary>
        private readonly TerminalScreen screen;

        /// <summary>
        /// <see cref="TerminalOptions"/> set.
        /// </summary>
        private TerminalOptions options;

        /// <summary>
        /// Output writer for traffic recording.
        /// </summary>
        private TextWriter recorder;

        /// <summary>
        /// Object lock.
        /// </summary>
        private readonly object syncRoot;

        /// <summary>
        /// Native region handle used for clipping.
        /// </summary>
        private IntPtr clipRegionHandle;

        /// <summary>
        /// Current clipping region.
        /// </summary>
        private Region clipRegion;

        /// <summary>
        /// Brush for screen background.
        /// </summary>
        private SolidBrush backgroundBrush;

        /// <summary>
        /// Scroll bar control.
        /// </summary>
        private ScrollBar scrollBar;

        /// <summary>
        /// Last known (cached) scroll bar maximum.
        /// </summary>
        private int lastScrollMaximum;

        /// <summary>
        /// Timestamp (in Environment.TickCount format) of the previous scroll bar
        /// update.
        /// </summary>
        private int? lastScrollUpdate;

        /// <summary>
        /// True if the clipboard can be accessed.
        /// </summary>
        private bool clipboardAvailable;

        /// <summary>
        /// True if the scrollback is reset on display activity.
        /// </summary>
        private bool scrollbackResetOnDisplayActivity;

        /// <summary>
        /// True if right-mouse-button paste is disabled.
        /// </summary>
        private bool mousePasteDisabled;

        /// <summary>
        /// Time (in Environment.TickCount format) after which a pending resize is applied.
        /// </summary>
        private int resizeDueTime;

        /// <summary>
        /// If set, the screen should be resized by the deferred timer.
        /// </summary>
        private bool resizePending;

        /// <summary>
        /// If set, the scroll bar should be refreshed by the deferred timer.
        /// </summary>
        private bool scrollBarUpdatePending;

        /// <summary>
        /// A timer used for deferred actions.
        /// </summary>
        private readonly Timer deferredTimer;

        /// <summary>
        /// If true then shortcut keys of the application are not processed.
        /// </summary>
        private bool suppressShortcutKeys;

        /// <summary>
        /// If true the ALT key will not be passed to the pipeline as a menu command like it usually would.
        /// </summary>
        private bool suppressAltAsMenuKey;

        /// <summary>
        /// Text cursor blinking timer.
        /// </summary>
        private Timer cursorBlinkTimer;

        /// <summary>
        /// Current phase of the text cursor blinking.
        /// </summary>
        private bool cursorBlinkPhase;

        /// <summary>
        /// If set, handler invocations are queued instead of invoked.
        /// </summary>
        private bool deferInvokes;

        /// <summary>
        /// Used to synchronize handler invocations.
        /// </summary>
        private object invokeLock;

        /// <summary>
        /// Queue of handler invocations.
        /// </summary>
        private SequentialDispatcher deferredInvokes;

        /// <summary>
        /// Log writer provider.
        /// </summary>
        private ILogWriterProvider logWriterProvider;

        /// <summary>
        /// <see cref="RemoteResize"/> event.
        /// </summary>
        private RemoteResizeEventHandler remoteResizeHandler;

        /// <summary>
        /// <see cref="ScreenResize"/> event.
        /// </summary>
        private System.EventHandler<ScreenResizeEventArgs> screenResizeHandler;

        /// <summary>
        /// <see cref="CursorColor"/> event.
        /// </summary>
        private System.EventHandler<CursorColorEventArgs> cursorColorHandler;

        /// <summary>
        /// <see cref="ActionRequested"/> event.
        /// </summary>
        private ActionRequestEventHandler actionRequestedHandler;

        /// <summary>
        /// <see cref="Disconnected"/> event.
        /// </summary>
        private System.EventHandler disconnectedHandler;

        /// <summary>
        /// <see cref="ProcessingError"/> event.
        /// </summary>
        private ErrorEventHandler processingErrorHandler;

        /// <summary>
        /// <see cref="SelectionChanged"/> event.
        /// </summary>
        private System.EventHandler<SelectionChangedEventArgs> selectionChangedHandler;

        /// <summary>
        /// <see cref="Pasting"/> event.
        /// </summary>
        private System.EventHandler<ClipboardOperationEventArgs> pastingHandler;

        /// <summary>
        /// <see cref="Copying"/> event.
        /// </summary>
        private System.EventHandler<ClipboardOperationEventArgs> copyingHandler;

        /// <summary>
        /// True while the scroll bar is being updated (ValueChanged should be ignored).
        /// </summary>
        private bool updatingScrollBar;

        /// <summary>
        /// Number of focus-lost events so far.
        /// </summary>
        private int focusLossCount;

        /// <summary>
        /// Y: alt key is down.
        /// </summary>
        private bool altDown;

        /// <summary>
        /// Y: the right (extended) alt key is down.
        /// </summary>
        private bool altGrDown;

        /// <summary>
        /// Y: shift key is down.
        /// </summary>
        private bool shiftDown;

        /// <summary>
        /// Y: control key is down.
        /// </summary>
        private bool controlDown;

        /// <summary>
        /// ConsoleKey (virtual key code).
        /// </summary>
        private int keyCode;

        /// <summary>
        /// Standard/Block.
        /// </summary>
        private TextSelectionMode selectionMode;

        /// <summary>
        /// Word/line selection.
        /// </summary>
        private SelectionUnit selectionUnit;

        /// <summary>
        /// Y: user is selecting text at this very moment.
        /// </summary>
        private bool selecting;

        /// <summary>
        /// Mouse selection start point.
        /// </summary>
        private Point selectionStart;

        /// <summary>
        /// Selection mode of the selection in progress.
        /// </summary>
        private TextSelectionMode activeSelectionMode;

        /// <summary>
        /// For handling right-button paste.
        /// </summary>
        private bool rightButtonPasted;

        /// <summary>
        /// A timer for scrolling while selecting outside the control.
        /// </summary>
        private Timer selectionScrollTimer;

        /// <summary>
        /// Mouse event arguments saved for motion during background scrolling.
        /// </summary>
        private MouseEventArgs lastMouseArgs;

        /// <summary>
        /// Time (in <see cref="Environment.TickCount"/> unit) of the last left
        /// mouse button click.
        /// </summary>
        private int? lastClickTime;

        /// <summary>
        /// Position of the mouse cursor at the last left mouse button click.
        /// </summary>
        private Point lastClickLocation;

        /// <summary>
        /// Number of consecutive left mouse button clicks. See
        /// <see cref="selectionUnit"/>.
        /// </summary>
        private int clickCount;

        /// <summary>
        /// Y: incoming data are processed automatically.
        /// </summary>
        private volatile bool automaticProcessing = true;

        private bool scrollBarEnabled = true;

        private bool mouseSelectionCopiesToClipboard = true;

        private bool userInputEnabled = true;

        private bool autoAdjustTerminalSize = true;

        /// <summary>
        /// Cursor used for text selection.
        /// </summary>
        private Cursor textCursor = Cursors.IBeam;

        /// <summary>
        /// Cursor used when the client area is mouse enabled.
        /// </summary>
        private Cursor mouseCursor = Cursors.Arrow;

        /// <summary>
        /// Transformation used for region scans.
        /// </summary>
        private static System.Drawing.Drawing2D.Matrix identityMatrix = new System.Drawing.Drawing2D.Matrix();

        #endregion

        #region handling native window messages

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalControl"/> class.
        /// </summary>
        [SecuritySafeCritical]
        public TerminalControl()
        {
            this.syncRoot = new object();

            // screen-related stuff
            this.view = new TerminalScreenBuffer(TerminalGraphics.Create(this), null, this, 80, 25, Rebex.TerminalEmulation.TerminalFont.FontX);

            // initialize the channel monitor
            this.channelMonitor = new TerminalEmulationAdapter();

            // initialize scripting
            this.scripting = new Scripting(this.channelMonitor, this, view);

            // initialize internal TerminalScreen
            this.screen = new TerminalScreen(this.view, this.scripting.Receiving.U);
            // initialize and set default options
            this.Options = new TerminalOptions();

            // add a scroll bar
            this.scrollBar = new VScrollBar();
            this.deferredInvokes = new SequentialDispatcher();
            this.invokeLock = new object();

            this.scrollbackResetOnDisplayActivity = true;
            int w = this.view.KG * this.view.ZK;
            int h = this.view.LG * this.view.AL;
            this.Size = new Size(w + this.scrollBar.Width, h);

            this.scrollBar.Bounds = new Rectangle(w, 0, this.scrollBar.Width, h);
            this.scrollBar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.scrollBar.ValueChanged += OnScrollBarValueChanged;
            // Called before the scroll bar is added, so its range matches the default 80x25 view
            // from the start.
            UpdateScrollBar();

            this.Controls.Add(this.scrollBar);

            if (NativeMethods.IsWindowsNT)
                this.clipRegionHandle = NativeMethods.CreateRectRegion(0, 0, 0, 0);

            DoubleBuffered = UseDoubleBuffering;

            // screen rendering
            SetStyle(ControlStyles.UserPaint, true);

            SetStyle(ControlStyles.AllPaintingInWmPaint, PaintAllInWmPaint);
            UpdateStyles();

            // Magenta is never painted, because OnPaintBackground is empty and PaintCore fills
            // everything. Any visible magenta shows an area left unpainted.
            BackColor = Color.Magenta;

            // misc. properties
            UpdateCursor();
            this.scrollBar.Cursor = Cursors.Arrow;
            if (DesignMode)
                this.screen.WriteLine("Hello world!");

            // initialize a timer for deferred resizing and scroll bar updates
            this.deferredTimer = new Timer();
            this.deferredTimer.Interval = 100;
            this.deferredTimer.Tick += OnDeferredTimerTick;
            this.deferredTimer.Enabled = false;
        }

        /// <summary>
        /// Native region handle used for clipping.
        /// </summary>
        internal IntPtr SM
        {
            get { return this.clipRegionHandle; }
        }

        #region event - RemoteResize

        /// <summary>
        /// Invokes a handler on the UI thread, or queues it while invocations are deferred.
        /// </summary>
        /// <param name="method">A delegate.</param>
        /// <param name="args">Method arguments.</param>
        private void InvokeHandler(Delegate method, params object[] args)
        {
            try
            {
                if (!IsDisposed)
                {
                    IAsyncResult call = null;
                    lock (invokeLock)
                    {
                        // Checked under the same lock that StopProcessing uses, so an invocation
                        // is either queued or posted, never lost between the two.
                        if (deferInvokes)
                        {
                            deferredInvokes.Invoke(method, args);
                        }
                        else
                        {
                            call = BeginInvoke(method, args);
                        }
                    }
                    // A posted call is waited for outside the lock, and no longer once
                    // StopProcessing defers: the UI thread then waits for this thread, and the
                    // call runs when it is back in its message loop.
                    while (call != null && !call.AsyncWaitHandle.WaitOne(10) && !deferInvokes) { }
                    if (call != null && call.IsCompleted)
                        EndInvoke(call);
                }
            }
            catch (ObjectDisposedException)
            {
                // the control was disposed while invoking the handler
            }
        }

        /// <overloads>
        /// Occurs when the screen resize is requested by the server.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="RemoteResize"]/overloads/*'/>
        /// <remarks>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="RemoteResize"]/remarks/*'/>
        /// </remarks>
        [Description("Occurs when the screen resize is requested by the server.")]
        public event RemoteResizeEventHandler RemoteResize
        {
            add
            {
                RemoteResizeEventHandler oldHandler;
                RemoteResizeEventHandler newHandler;
                do
                {
                    oldHandler = remoteResizeHandler;
                    newHandler = (RemoteResizeEventHandler) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref remoteResizeHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                RemoteResizeEventHandler oldHandler;
                RemoteResizeEventHandler newHandler;
                do
                {
                    oldHandler = remoteResizeHandler;
                    newHandler = (RemoteResizeEventHandler) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref remoteResizeHandler, newHandler, oldHandler) != oldHandler);
            }
        }


        /// <summary>
        /// Raises the <see cref="RemoteResize"/> event.
        /// </summary>
        /// <param name="e">An <see cref="RemoteResizeEventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="RemoteResize"/> event, which signals
        /// that the server requested a screen resize.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnRemoteResize(RemoteResizeEventArgs e)
        {
            RemoteResizeEventHandler h = this.remoteResizeHandler;
            if (h != null)
                h(this, e);
        }

        #endregion

        #region event - ScreenResize

        /// <overloads>
        /// Occurs when the screen is resized.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="ScreenResize"]/overloads/*'/>
        [Description("Occurs when the screen is resized.")]
        public event EventHandler<ScreenResizeEventArgs> ScreenResize
        {
            add
            {
                System.EventHandler<ScreenResizeEventArgs> oldHandler;
                System.EventHandler<ScreenResizeEventArgs> newHandler;
                do
                {
                    oldHandler = this.screenResizeHandler;
                    newHandler = (EventHandler<ScreenResizeEventArgs>) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.screenResizeHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                System.EventHandler<ScreenResizeEventArgs> oldHandler;
                System.EventHandler<ScreenResizeEventArgs> newHandler;
                do
                {
                    oldHandler = this.screenResizeHandler;
                    newHandler = (EventHandler<ScreenResizeEventArgs>) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.screenResizeHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.ScreenResize"/> event.
        /// </summary>
        /// <param name="e">An <see cref="ScreenResizeEventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="ScreenResize"/> event, which signals the application
        /// that screen size has changed.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnScreenResize(ScreenResizeEventArgs e)
        {
            EventHandler<ScreenResizeEventArgs> h = this.screenResizeHandler;
            if (h != null)
                h(this, e);
        }

        #endregion

        #region event - CursorColor

        /// <overloads>
        /// Occurs when a cursor color needs to be determined.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="CursorColor"]/overloads/*'/>
        [Description("Occurs when a cursor color needs to be determined.")]
        public event EventHandler<CursorColorEventArgs> CursorColor
        {
            add
            {
                System.EventHandler<CursorColorEventArgs> oldHandler;
                System.EventHandler<CursorColorEventArgs> newHandler;
                do
                {
                    oldHandler = this.cursorColorHandler;
                    newHandler = (EventHandler<CursorColorEventArgs>) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.cursorColorHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                System.EventHandler<CursorColorEventArgs> oldHandler;
                System.EventHandler<CursorColorEventArgs> newHandler;
                do
                {
                    oldHandler = this.cursorColorHandler;
                    newHandler = (EventHandler<CursorColorEventArgs>) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.cursorColorHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.CursorColor"/> event.
        /// </summary>
        /// <param name="e">An <see cref="CursorColorEventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="CursorColor"/> event, which requests cursor
        /// colors from the application.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnCursorColor(CursorColorEventArgs e)
        {
            System.EventHandler<CursorColorEventArgs> h = this.cursorColorHandler;
            if (h != null)
                h(this, e);
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="EUB.EH"]/member[1]/node()'/>
        void IScreenOwner.EH(ref int foreColor, ref int backColor)
        {
            int effectiveForeColor, effectiveBackColor;
            // Background index 3 gets a different default cursor foreground (11 instead of 10).
            if (backColor != 3)
            {
                effectiveForeColor = 10;
                effectiveBackColor = 0;
            }
            else
            {
                effectiveForeColor = 11;
                effectiveBackColor = 0;
            }

            System.EventHandler<CursorColorEventArgs> h = this.cursorColorHandler;
            if (h != null)
            {
                CursorColorEventArgs e = new CursorColorEventArgs(cursorBlinkPhase, foreColor, backColor, effectiveBackColor, effectiveForeColor);
                h(this, e);
                foreColor = e.ForeColor;
                backColor = e.BackColor;
                return;
            }

            // Without a handler, the blink phase is shown by swapping the default foreground and
            // background colors. With a handler, its chosen colors are used for both phases.
            if (!cursorBlinkPhase)
            {
                foreColor = effectiveBackColor;
                backColor = effectiveForeColor;
            }
        }

        #endregion

        #region event - ActionRequested

        /// <overloads>
        /// Occurs when a specific client action is requested by the server.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="ActionRequested"]/overloads/*'/>
        [Description("Occurs when a specific client action is requested by the server.")]
        public event ActionRequestEventHandler ActionRequested
        {
            add
            {
                ActionRequestEventHandler oldHandler;
                ActionRequestEventHandler newHandler;
                do
                {
                    oldHandler = this.actionRequestedHandler;
                    newHandler = (ActionRequestEventHandler) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.actionRequestedHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                ActionRequestEventHandler oldHandler;
                ActionRequestEventHandler newHandler;
                do
                {
                    oldHandler = this.actionRequestedHandler;
                    newHandler = (ActionRequestEventHandler) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.actionRequestedHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.ActionRequested"/> event.
        /// </summary>
        /// <param name="e">An <see cref="ActionRequestEventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="ActionRequested"/> event, which signals the application
        /// that it should perform the requested action.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnActionRequested(ActionRequestEventArgs e)
        {
            ActionRequestEventHandler h = this.actionRequestedHandler;
            if (h != null)
                h(this, e);
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="EUB.CH"]/member[1]/node()'/>
        void IScreenOwner.CH(ActionRequestEventArgs e)
        {
            HandleActionRequest(e);
        }

        /// <summary>
        /// Handles an asynchronous action request.
        /// </summary>
        /// <param name="e">An <see cref="ActionRequestEventArgs"/>
        /// that contains the event data.</param>
        private void HandleActionRequest(ActionRequestEventArgs e)
        {
            if (InvokeRequired)
            {
                InvokeHandler(new Action<ActionRequestEventArgs>(HandleActionRequest), e);
                return;
            }

            if (e.Action == RequestedAction.ResizeScreen)
            {
                RemoteResizeEventHandler h = this.remoteResizeHandler;
                if (h != null)
                    this.OnRemoteResize(new RemoteResizeEventArgs(e.Number, e.Number2));
            }

            this.OnActionRequested(e);
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="EUB.AH"]/member[1]/node()'/>
        void IScreenOwner.AH()
        {
            if (ScrollbackResetOnDisplayActivity)
            {
                if (view.NL != 0)
                {
                    view.XL(0);
                }
            }
        }

        #endregion

        #region event - DataReceived

        /// <overloads>
        /// Occurs when the data are received from the server.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="DataReceived"]/overloads/*'/>
        [Description("Occurs when the data are received from the server.")]
        public event DataReceivedEventHandler DataReceived
        {
            add { scripting.DataReceived += value; }
            remove { scripting.DataReceived -= value; }
        }

        #endregion

        #region event - Disconnected

        /// <overloads>
        /// Occurs when disconnected from the server.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="Disconnected"]/overloads/*'/>
        [Description("Occurs when disconnected from the server.")]
        public event System.EventHandler Disconnected
        {
            add
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = this.disconnectedHandler;
                    newHandler = (EventHandler) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.disconnectedHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = this.disconnectedHandler;
                    newHandler = (EventHandler) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.disconnectedHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.Disconnected"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="Disconnected"/> event, which signals
        /// that <see cref="TerminalControl"/> just got disconnected from a remote server.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnDisconnected(EventArgs e)
        {
            EventHandler h = this.disconnectedHandler;
            if (h != null)
                h(this, e);
        }

        #endregion

        #region event - ProcessingError

        /// <overloads>
        /// Occurs when an exception occurred while <see cref="TerminaProcessingMode.Automatic"/> was
        /// in progress.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="ProcessingError"]/overloads/*'/>
        [Description("Occurs when an exception occurred while TerminaProcessingMode.Automatic was in progress.")]
        public event ErrorEventHandler ProcessingError
        {
            add
            {
                ErrorEventHandler oldHandler;
                ErrorEventHandler newHandler;
                do
                {
                    oldHandler = this.processingErrorHandler;
                    newHandler = (ErrorEventHandler) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.processingErrorHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                ErrorEventHandler oldHandler;
                ErrorEventHandler newHandler;
                do
                {
                    oldHandler = this.processingErrorHandler;
                    newHandler = (ErrorEventHandler) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.processingErrorHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.ProcessingError"/> event.
        /// </summary>
        /// <param name="e">An <see cref="ErrorEventArgs"/> that contains the event data.</param>
        /// <remarks>
        /// <para>
        /// This method raises the <see cref="ProcessingError"/> event, which signals
        /// that a processing exception occurred.
        /// </para>
        /// <para>
        /// Application can override this method in order to alter its behavior. When overriding this method,
        /// the base class implementation must be called in order to preserve event behavior.
        /// </para>
        /// </remarks>
        protected virtual void OnProcessingError(ErrorEventArgs e)
        {
            ErrorEventHandler h = this.processingErrorHandler;
            if (h != null)
                h(this, e);
        }

        #endregion

        #region events - Selection, Copy, Paste

        /// <overloads>
        /// Occurs when a selection is changed.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="SelectionChanged"]/overloads/*'/>
        [Description("Occurs when a selection is changed.")]
        public event System.EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add
            {
                System.EventHandler<SelectionChangedEventArgs> oldHandler;
                System.EventHandler<SelectionChangedEventArgs> newHandler;
                do
                {
                    oldHandler = this.selectionChangedHandler;
                    newHandler = (EventHandler<SelectionChangedEventArgs>) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.selectionChangedHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                System.EventHandler<SelectionChangedEventArgs> oldHandler;
                System.EventHandler<SelectionChangedEventArgs> newHandler;
                do
                {
                    oldHandler = this.selectionChangedHandler;
                    newHandler = (EventHandler<SelectionChangedEventArgs>) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.selectionChangedHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminalControl.SelectionChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="SelectionChangedEventArgs"/> that contains the event data.</param>
        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            System.EventHandler<SelectionChangedEventArgs> h = this.selectionChangedHandler;
            if (h != null)
                h(this, e);
        }

        /// <overloads>
        /// Occurs when a paste operation is being performed.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="Pasting"]/overloads/*'/>
        public event EventHandler<ClipboardOperationEventArgs> Pasting
        {
            add
            {
                System.EventHandler<ClipboardOperationEventArgs> oldHandler;
                System.EventHandler<ClipboardOperationEventArgs> newHandler;
                do
                {
                    oldHandler = this.pastingHandler;
                    newHandler = (EventHandler<ClipboardOperationEventArgs>) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.pastingHandler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                System.EventHandler<ClipboardOperationEventArgs> oldHandler;
                System.EventHandler<ClipboardOperationEventArgs> newHandler;
                do
                {
                    oldHandler = this.pastingHandler;
                    newHandler = (EventHandler<ClipboardOperationEventArgs>) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.pastingHandler, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// Sends the paste notification.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        private void RaisePasting(ClipboardOperationEventArgs args)
        {
            System.EventHandler<ClipboardOperationEventArgs> h = this.pastingHandler;
            if (h != null)
                h(this, args);
        }

        /// <overloads>
        /// Occurs when a copy operation is being performed.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="event" and @name="Copying"]/overloads/*'/>
        public event EventHandler<ClipboardOperationEventArgs> Copying
        {
            add
            {
                System.EventHandler<ClipboardOperationEventArgs> oldHandler;
                System.EventHandler<ClipboardOperationEventArgs> newHandler;
                do
                {
                    oldHandler = this.copyingHandler;
                    newHandler = (EventHandler<ClipboardOperationEventArgs>) Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.copyingHandler, newHandler, oldHandler) !=
                       oldHandler);
            }
            remove
            {
                System.EventHandler<ClipboardOperationEventArgs> oldHandler;
                System.EventHandler<ClipboardOperationEventArgs> newHandler;
                do
                {
                    oldHandler = this.copyingHandler;
                    newHandler = (EventHandler<ClipboardOperationEventArgs>) Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.copyingHandler, newHandler, oldHandler) !=
                       oldHandler);
            }
        }

        /// <summary>
        /// Sends the copy notification.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        private void RaiseCopying(ClipboardOperationEventArgs args)
        {
            System.EventHandler<ClipboardOperationEventArgs> h = this.copyingHandler;
            if (h != null)
                h(this, args);
        }

        #endregion

        #region scrolling

        /// <summary>
        /// Maximum history buffer length (0..99999).
        /// </summary>
        [Description("Maximum history buffer length (0..99999).")]
        public int HistoryMaxLength
        {
            get { return this.view.OI; }
            set
            {
                if (value < 0)
                    throw ExceptionTools.CreateArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
                if (value > 99999)
                    value = 99999;

                this.view.OI = value;
            }
        }

        /// <summary>
        /// History buffer length (0..<see cref="HistoryMaxLength"/>).
        /// </summary>
        [Description("History buffer length (0..HistoryMaxLength).")]
        public int HistoryLength
        {
            get { return this.view.NI; }
        }

        /// <summary>
        /// Determines how mouse input is currently interpreted.
        /// </summary>
        private MouseMode GetMouseMode()
        {
            if (rightButtonPasted || selecting)
                return MouseMode.Selection;
            if (view.ML)
            {
                if (shiftDown)
                    return MouseMode.ForcedSelection;
                return MouseMode.Reporting;
            }
            return MouseMode.Selection;
        }

        /// <summary>
        /// Used to update history buffer ('scrolling').
        /// </summary>
        /// <param name="sender">The scroll bar.</param>
        /// <param name="e">Event arguments.</param>
        private void OnScrollBarValueChanged(object sender, EventArgs e)
        {
            if (!updatingScrollBar)
            {
                lock (view.PI)
                {
                    int history = this.view.NI;
                    // Maps the scroll bar value back to a scrollback offset. The bottom position
                    // (value == history) gives offset 0. With history 200 and value 150, the view
                    // is scrolled up 50 rows. The result is clamped to 0..history.
                    int delta = Math.Min(Math.Max(0, history - scrollBar.Value), this.view.NI);
                    this.view.XL(delta);
                }
            }
        }

        /// <summary>
        /// Updates the scroll bar.
        /// </summary>
        private void UpdateScrollBar()
        {
            lock (view.PI)
            {
                this.scrollBarUpdatePending = false;

                if (!this.scrollBarEnabled)
                    return;

                // get current history length
                this.updatingScrollBar = true;
                int history = this.view.NI;
                // The maximum covers the history rows plus the visible rows minus one. A scroll
                // bar can only reach Maximum - LargeChange + 1, so with LargeChange set to the row
                // count the thumb stops exactly at "history". For example, with 200 history rows
                // and 25 visible rows, Maximum is 224 and the highest reachable value is 200.
                int lastMax = history + (this.view.LG - 1);
                int lastValue = Math.Max(history - this.view.NL, 0);

                // update the scroll bar
                this.scrollBar.Minimum = 0;
                this.scrollBar.Maximum = lastMax;
                this.lastScrollMaximum = lastMax;
                this.scrollBar.LargeChange = this.view.LG;
                this.scrollBar.SmallChange = 1;
                this.scrollBar.Value = lastValue;

                this.updatingScrollBar = false;
                this.lastScrollUpdate = System.Environment.TickCount;
            }
        }

        void IScreenOwner.BH()
        {
            bool reinit = false;

            lock (view.PI)
            {
                if (!this.scrollBarEnabled)
                    return;

                int history = this.view.NI;
                int maximum = history + (this.view.LG - 1);
                int value = Math.Max(history - this.view.NL, 0);

                // Checks the cheap conditions first so a burst of incoming data does not reset the
                // scroll bar on every call. The value is compared against the cached maximum
                // rather than the cached value, so almost any growing history takes this branch.
                if (maximum > this.lastScrollMaximum || value < this.lastScrollMaximum)
                {
                    int tc = System.Environment.TickCount;
                    int delta = this.lastScrollUpdate.HasValue ? tc - this.lastScrollUpdate.Value : int.MaxValue;

                    // An update is already queued on the deferred timer, so this call is dropped
                    // and the timer tick applies the latest state.
                    if (scrollBarUpdatePending)
                        return;

                    // A second update within 10 ms of the previous one is deferred to the 100 ms
                    // timer instead of done at once. A negative delta after TickCount wraps counts
                    // as old, so the update runs immediately.
                    if (delta >= 0 && delta < 10)
                    {
                        scrollBarUpdatePending = true;
                        reinit = true;
                    }
                }
            }

            if (InvokeRequired)
            {
                if (reinit)
                    InvokeHandler(new Action(ScheduleScrollBarUpdate));
                else
                    InvokeHandler(new Action(UpdateScrollBar));
                return;
            }

            if (reinit) ScheduleScrollBarUpdate(); else UpdateScrollBar();
        }

        /// <summary>
        /// Lets the deferred timer invoke <see cref="UpdateScrollBar"/>.
        /// </summary>
        private void ScheduleScrollBarUpdate()
        {
            this.deferredTimer.Enabled = true;
        }

        #endregion

        #region cursor

        void IScreenOwner.DH()
        {
            if (InvokeRequired)
            {
                InvokeHandler(new Action(UpdateCursor));
                return;
            }

            UpdateCursor();
        }

        private void UpdateCursor()
        {
            if (view.ML)
            {
                if (!shiftDown)
                {
                    Cursor = mouseCursor;
                    return;
                }
            }
            Cursor = textCursor;
        }

        /// <overloads>
        /// Cursor to display in standard text mode.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="Cursor"]/overloads/*'/>
        [Description("Cursor to display in standard text mode.")]
        [Browsable(true)]
        public Cursor CursorText
        {
            get { return this.textCursor; }
            set
            {
                this.textCursor = value != null ? value : Cursors.Default;
                UpdateCursor();
            }
        }

        /// <overloads>
        /// Cursor to display in mouse enabled mode.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="Cursor"]/overloads/*'/>
        [Description("Cursor to display in mouse enabled mode.")]
        [Browsable(true)]
        public Cursor CursorMouse
        {
            get { return this.mouseCursor; }
            set
            {
                this.mouseCursor = value != null ? value : Cursors.Default;
                UpdateCursor();
            }
        }

        #endregion

        #region control

        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        public override Cursor Cursor
        {
            get { return base.Cursor; }
            set { base.Cursor = value; }
        }

        protected override void Dispose(bool disposing)
        {
            DisposeCore(disposing);
        }

        [SecuritySafeCritical]
        private void DisposeCore(bool disposing)
        {
            // The base class is disposed first. The native clip region is freed even on
            // finalization, because it is not a managed object.
            base.Dispose(disposing);

            if (this.clipRegionHandle != IntPtr.Zero)
            {
                int dr = NativeMethods.DeleteObject(this.clipRegionHandle);
                this.clipRegionHandle = IntPtr.Zero;
            }

            if (disposing)
            {
                // release GDI and other native resources
                if (this.backgroundBrush != null)
                    this.backgroundBrush.Dispose();
                this.windowHandle = IntPtr.Zero;

                // stop the timers, which would otherwise keep ticking into the disposed control
                this.deferredTimer.Dispose();
                if (this.cursorBlinkTimer != null)
                    this.cursorBlinkTimer.Dispose();
                if (this.selectionScrollTimer != null)
                    this.selectionScrollTimer.Dispose();

                // release remaining resources
                this.view.WK();
                this.channelMonitor.DB();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            try
            {
                System.Windows.Forms.Clipboard.ContainsText();
                this.clipboardAvailable = true;
            }
            catch (System.Threading.ThreadStateException)
            {
                // not in STA mode
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // clipboard not accessible
            }
        }

        [SecuritySafeCritical]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // The handle is cached for native painting calls. It is cleared on dispose.
            if (windowHandle == IntPtr.Zero)
                windowHandle = Handle;

            if (NativeMethods.IsWindowsNT)
            {
                bool intercept = true;

                switch (m.Msg)
                {
                    default: { intercept = false; break; }

                    case 15: // WM_PAINT
                    {
                        if (NativeMethods.IsWindowsNT)
                        {
                            // build the clipping region
                            if (3 == NativeMethods.GetUpdateRgn(windowHandle, this.clipRegionHandle, SupportsServerResize))
                                this.clipRegion = Region.FromHrgn(this.clipRegionHandle);
                            else
                                this.clipRegion = null;
                        }
                        // Unless double-buffering is on, WM_PAINT still reaches the base
                        // procedure. WM_ERASEBKGND (20) is always swallowed to avoid flicker,
                        // because OnPaint fills the background itself.
                        intercept = UseDoubleBuffering;
                        break;
                    }

                    case 20: { break; } // WM_ERASEBKGND
                }

                if (intercept)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintCore(e);
        }

        [SecuritySafeCritical]
        private void PaintCore(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (this.clipRegion == null)
                this.clipRegion = new Region(e.ClipRectangle);

            // determine the terminal screen boundaries
            Region r1 = new Region(new Rectangle(0, 0, this.view.BL, this.view.CL));
            // r2 is the part of the terminal grid to be redrawn. The clip region keeps only the
            // margin outside the grid, which is filled with the background color.
            Region r2 = r1.Clone();
            r2.Intersect(clipRegion);
            clipRegion.Exclude(r1);

            // draw empty space around the terminal area
            Graphics g = e.Graphics;
            if (!this.clipRegion.IsEmpty(g))
            {
                Color c = this.view.LL;
                if (backgroundBrush == null)
                {
                    this.backgroundBrush = new SolidBrush(c);
                }
                else if (backgroundBrush.Color != c)
                {
                    backgroundBrush.Dispose();
                    this.backgroundBrush = new SolidBrush(c);
                }

                e.Graphics.FillRegion(this.backgroundBrush, clipRegion);
            }

            // The clip region is released after each paint, a margin-only one too, so the next
            // paint builds a new one.
            clipRegion.Dispose();
            clipRegion = null;

            if (r2.IsEmpty(g))
                return;

            using (TerminalGraphics m = TerminalGraphics.Create(g, false))
            {
                RectangleF[] scans = r2.GetRegionScans(identityMatrix);

                for (int i = 0; i < scans.Length; i++)
                    DrawRegion(m, (int)scans[i].X, (int)scans[i].Y, (int)scans[i].Right, (int)scans[i].Bottom);
            }
        }

        private void PasteFromClipboard()
        {
            if (!userInputEnabled)
                return;

            string text = null;
            if (System.Windows.Forms.Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.Text)
                || System.Windows.Forms.Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.UnicodeText))
                text = System.Windows.Forms.Clipboard.GetText();
            ClipboardOperationEventArgs pasteArguments = new ClipboardOperationEventArgs(text);
            RaisePasting(pasteArguments);
            text = pasteArguments.Text;
            if (text != null)
                SendText(text);
        }

        #endregion

        #region handling keyboard

        #region hooking acceptance of keys

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override bool IsInputChar(char charCode)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Detects which keys are pressed and sends text and control codes to the host.
        /// </summary>
        /// <remarks>
        /// Intercepted: any key (including modifiers)
        /// </remarks>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base key handlers may move focus away, for example through a shortcut that opens a
            // dialog. OnLostFocus has then already cleared the modifier state, so a changed
            // counter means the key no longer belongs to this terminal.
            int focusLostCount = this.focusLossCount;
            base.OnKeyDown(e);
            if (focusLostCount != this.focusLossCount)
                return;

            // if user input is disabled, do nothing
            if (!userInputEnabled)
                return;
            if (e.Handled)
                return;

            if (e.Shift && !this.shiftDown)
            {
                this.shiftDown = true;
                UpdateCursor();
            }

            // monitor modifier keys
            this.keyCode = (int)e.KeyCode;
            this.altDown = e.Alt;
            this.controlDown = e.Control;
            if (keyCode == 0)
                this.keyCode = (int)(e.KeyData&~e.Modifiers);

            // Shift+Insert pastes from the clipboard
            bool processed = false;
            if (!this.altDown)
            {
                if (e.KeyCode == System.Windows.Forms.Keys.Insert && this.clipboardAvailable)
                {
                    // Ctrl+Insert is only swallowed here, without sending anything to the host.
                    // The selection has already been copied by the mouse handling.
                    if (this.controlDown)
                    {
                        if (!this.shiftDown)
                        {
                            processed = true;
                        }
                    }
                    else if (this.shiftDown)
                    {
                        processed = true;
                        PasteFromClipboard();
                    }
                }
            }

            if (!processed)
            {
                // 65535 is a sentinel meaning "no character chosen here". The key is then left for
                // OnKeyPress, which keeps keyCode non-zero.
                char c = (char)65535;

                // With AltGr down, the Ctrl and Alt flags come from the AltGr combination itself,
                // so they are ignored when building control codes.
                bool modifierAlt = this.altDown && !this.altGrDown;
                bool modifierCtrl = this.controlDown && !this.altGrDown;

                if (keyCode == 10 || keyCode == 13)
                    // 10: LF (NL line feed, new line)
                    // 13: CR (carriage return)
                {
                    if (modifierCtrl || modifierAlt)
                        c = (char)0;
                }
                else if (keyCode == 32)
                {
                    if (modifierCtrl)
                        c = (char)0;
                    else if (modifierAlt)
                        c = (char)32;
                }

                    // if any letter pressed, select apropriate code
                else if (keyCode >= 65 && keyCode <= 90)
                {
                    // 65: A
                    // 90: Z
                    if (modifierCtrl)
                        c = KeyboardSimulator.GetCtrlChar((char)keyCode);
                    else if (modifierAlt)
                        c = ((shiftDown ? (char)keyCode : (char)(keyCode | 32)));
                        // upper case with shift, lower case otherwise
                }
                // if any digit pressed, select apropriate code
                else if (keyCode >= 48 && keyCode <= 57)
                {
                    // 48: 0
                    // 57: 9
                    if (modifierCtrl)
                        c = KeyboardSimulator.GetCtrlChar((char)keyCode);
                    else if (modifierAlt)
                        c = (shiftDown ? (char)KeyboardSimulator.ShiftDigitCodes[keyCode - 48] : (char)keyCode);
                }
                // navigation and function keys
                else if (keyCode > 32 && keyCode < 48 ||
                         keyCode >= /* F1 */ 112 && keyCode <= /* F24 */ 135)
                {
                    // Navigation and function keys are sent here as NUL together with their key
                    // code. OnKeyPress does not follow for them, so the key code is what
                    // identifies the key.
                    c = (char)0;
                }

                else if (keyCode > 255)
                {
                    // Codes above 255 are not valid ConsoleKey values. Clearing the code makes
                    // OnKeyPress skip the following character.
                    keyCode = 0;
                }

                // simulate unicode char input (and handle it
                // as if it was in OnKeyPress)
                if (c != ((char)65535))
                {
                    SendKey(c);
                    // Cleared so the OnKeyPress that may follow does not send the same key a
                    // second time.
                    keyCode = 0;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Retrieves the unicode character.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            int focusLostCount = this.focusLossCount;
            base.OnKeyPress(e);
            if (focusLostCount != this.focusLossCount)
                return;

            // if user input is disabled, do nothing
            if (!userInputEnabled)
                return;
            if (e.Handled)
                return;

            // keyCode is zero when OnKeyDown already sent the key or rejected it, so only
            // characters from a pending KeyDown are forwarded here.
            if (keyCode != 0)
                // SendKey should be called even upon NUL (\0)
                SendKey(e.KeyChar);
            keyCode = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Updates control state when a key is released.
        /// </summary>
        /// <remarks>
        /// Intercepted: any key (including modifiers)
        /// </remarks>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            int focusLostCount = this.focusLossCount;
            base.OnKeyUp(e);
            if (focusLostCount != this.focusLossCount)
                return;
            if (e.Handled)
                return;

            if (!e.Shift && shiftDown)
            {
                shiftDown = false;
                UpdateCursor();
            }

            // monitor modifier keys
            this.altDown = e.Alt;
            this.controlDown = e.Control;
            if (!altDown)
                this.altGrDown = false;
            e.Handled = true;
        }

        /// <summary>
        /// Use SuppressShortcutKeys, SuppressAltAsMenuKey...
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            if (msg.Msg == 0x100)
            {
                // WM_KEYDOWN of the Alt key: bit 24 of lParam marks the right (extended) Alt key
                if ((int)msg.WParam == 18)
                {
                    // For WM_KEYDOWN of VK_MENU (18), bit 24 of lParam marks the extended (right)
                    // Alt key. That key is treated as AltGr, so Alt and Ctrl do not act as
                    // modifiers while it is down.
                    altGrDown = ((Int64)msg.LParam & 0x1000000) != 0;
                }
            }
            if (this.SuppressAltAsMenuKey && (keyData & (Keys.Control | Keys.Alt)) == Keys.Alt)
            {
                // The message goes straight to the window procedure and is reported as handled.
                // This keeps Alt from reaching the form's menu handling while still producing key
                // events.
                this.WndProc(ref msg);
                return true;
            }
            if (SuppressShortcutKeys)
                return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region mouse

        /// <summary>
        /// Converts a mouse position to a pair of terminal cell indices.
        /// </summary>
        /// <param name="e">The mouse position.</param>
        /// <param name="column">Terminal column index.</param>
        /// <param name="row">Terminal row index.</param>
        private void GetCellAt(MouseEventArgs e, out int column, out int row)
        {
            column = e.X / view.ZK;
            row = e.Y / view.AL;
            column = Math.Min(Math.Max(column, 0), view.KG - 1);
            // The row is made relative to the live screen by subtracting the scrollback offset.
            // Rows in history therefore come out negative.
            row = Math.Min(Math.Max(row, 0), view.LG - 1) - view.NL;
        }

        /// <summary>
        /// Called when the mouse is pressed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Focused) Focus();
            if (selecting)
                return;

            MouseMode mode = GetMouseMode();

            // mouse events are reported to the server
            if (mode == MouseMode.Reporting)
            {
                ReportMouse(e, MouseEventType.A);
                return;
            }

            if (clipboardAvailable)
            {
                int x, y;
                GetCellAt(e, out x, out y);
                Point cell = new Point(x, y);

                // XOR of Ctrl with the configured mode means Ctrl temporarily switches between
                // Standard and Block selection for this drag.
                TextSelectionMode newMode =
                    (controlDown ^ selectionMode == TextSelectionMode.Block) ? TextSelectionMode.Block : TextSelectionMode.Standard;

                // LeftButton - select text
                if (e.Button == System.Windows.Forms.MouseButtons.Left && !rightButtonPasted)
                {
                    if (mode == MouseMode.Selection
                        && shiftDown
                        && newMode == TextSelectionMode.Standard)
                    {
                        // Shift+LMB: extend the existing selection
                        if (view.SL == TextSelectionMode.Standard)
                        {
                            view.WL(selectionStart, cell, TextSelectionMode.Standard, selectionUnit);
                            lastClickTime = null;
                            if (MouseSelectionCopiesToClipboard)
                            {
                                string text = view.TL();
                                if (text != null)
                                    CopyToClipboard(text);
                            }
                            OnSelectionChanged(new SelectionChangedEventArgs());
                        }
                    }
                    else
                    {
                        // other cases: select a word/line etc.
                        int tickCount = System.Environment.TickCount;
                        Point p = e.Location;
                        double distance = Math.Sqrt(
                                              Math.Pow(lastClickLocation.X - p.X, 2) +
                                              Math.Pow(lastClickLocation.Y - p.Y, 2))
                                          / (double)view.ZK;

						// restart click counting if the previous click is too old or too far
						if(lastClickTime.HasValue == false || ((tickCount - lastClickTime.Value) > 500 || distance > 2))
							clickCount = 0;
						
						lastClickTime = tickCount;
                        lastClickLocation = p;
                        clickCount++;

                        string old = view.TL();
                        selectionStart = cell;
                        // The click count cycles through the three selection units in turn. For
                        // example, clicks 1, 2, 3 and 4 map to units 0, 1, 2 and 0.
                        selectionUnit = (SelectionUnit)((clickCount - 1) % 3);
                        // This click's mode is used from its initial point on, so a plain click
                        // after a Block drag selects nothing rather than one cell.
                        activeSelectionMode = newMode;
                        view.WL(selectionStart, selectionStart, activeSelectionMode, selectionUnit);
                        string current = view.TL();

                        if (old != current) OnSelectionChanged(new SelectionChangedEventArgs());

                        selecting = true;

                        // While the drag continues, this timer scrolls the view every 50 ms
                        // whenever the mouse is above or below the control. EndSelection disposes
                        // it.
                        selectionScrollTimer = new System.Windows.Forms.Timer();
                        selectionScrollTimer.Interval = 50;
                        selectionScrollTimer.Tick += OnSelectionScrollTick;
                        selectionScrollTimer.Enabled = true;
                    }
                }
                else if (!mousePasteDisabled)
                {
                    // RightButton: paste text
                    if (e.Button == System.Windows.Forms.MouseButtons.Right && !selecting)
                    {
                        PasteFromClipboard();

                        // This flag makes the matching mouse-up be swallowed instead of being
                        // reported or starting a selection.
                        rightButtonPasted = true;
                    }
                }
            }
        }

        private void OnSelectionScrollTick(object sender, EventArgs e)
        {
            int delta = view.NL;
            // Above the control, the view scrolls one row further into history. Below the bottom
            // edge, it scrolls one row toward the live screen.
            if (this.lastMouseArgs.Y < 0)
                view.XL(delta + 1);
            else if (this.lastMouseArgs.Y >= this.Height)
                view.XL(delta - 1);
            // Replays the last move only if the scroll actually changed the offset, so the
            // selection end follows the newly shown rows.
            if (delta != view.NL) OnMouseMove(this.lastMouseArgs);
        }

        /// <summary>
        /// Called when the mouse is moved.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            this.lastMouseArgs = e;

            // user selecting text at this very moment?
            if (selecting)
            {
                lastClickTime = null;

                int x, y;
                GetCellAt(e, out x, out y);
                view.WL(selectionStart, new Point(x, y), activeSelectionMode, selectionUnit);
                return;
            }

            if (!rightButtonPasted)
            {
                MouseMode mode = GetMouseMode();
                // mouse events are reported to the server?
                if (mode == MouseMode.Reporting)
                {
                    ReportMouse(e, MouseEventType.C);
                }
            }
        }

        /// <summary>
        /// Called when the mouse is released.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // selecting text?
            if (selecting)
            {
                // left button released?
                if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
                {
                    string newLine;
                    if (this.MouseSelectionCopiesToClipboard)
                    {
                        newLine = view.TL();
                        string text = newLine;
                        if (text != null)
                            CopyToClipboard(text);
                    }

                    int x, y;
                    GetCellAt(e, out x, out y);
                    if (selectionStart != new Point(x, y))
                        OnSelectionChanged(new SelectionChangedEventArgs());
                    EndSelection();
                }
            }
            else
            {
                if (rightButtonPasted)
                {
                    rightButtonPasted = false;
                    return;
                }
                // mouse events are reported to the server
                {
                    MouseMode mode = GetMouseMode();
                    if (mode == MouseMode.Reporting)
                    {
                        ReportMouse(e, MouseEventType.B);
                    }
                }
            }
        }

        /// <summary>
        /// Copy the selected text into clipboard.
        /// </summary>
        private void CopyToClipboard(string text)
        {
            ClipboardOperationEventArgs args = new ClipboardOperationEventArgs(text);
            this.RaiseCopying(args);
            text = args.Text;
            if (text == null)
                return;
            try
            {
                System.Windows.Forms.Clipboard.SetText(text, System.Windows.Forms.TextDataFormat.UnicodeText);
            }
            catch (System.Threading.ThreadStateException)
            {
                // not in STA mode
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                try
                {
                    // This fallback retries the copy after a clipboard failure, with 3 attempts
                    // spaced 33 ms apart.
                    System.Windows.Forms.Clipboard.SetDataObject(text, true, 3, 33);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    // clipboard not accessible
                }
            }
        }

        private void EndSelection()
        {
            if (selecting)
            {
                selecting = false;
                selectionScrollTimer.Dispose();
                selectionScrollTimer = null;
            }
        }

        private void ReportMouse(MouseEventArgs e, MouseEventType eventType)
        {
            if (!userInputEnabled)
                return;
            int x, y;
            GetCellAt(e, out x, out y);
            // MouseEventType.Up may be sent with negative 'y', don't ignore such events
            if (y >= 0 || eventType != MouseEventType.A /* != Down */)
            {
                if (y < 0)
                    y = 0;
                // translate buttons to the mouse protocol
                TerminalMouseButtons button = (TerminalMouseButtons) ((int) e.Button >> 20 & 7);
                SendMouse(x, y, button, eventType);
            }
        }

        #endregion

        #region handling focus

        protected override void OnLostFocus(EventArgs e)
        {
            // Incremented before the base call so the key handlers can detect a focus loss that
            // occurs during their own base calls.
            focusLossCount++;
            base.OnLostFocus(e);

            // Clearing the drag and modifier state here avoids stuck Shift, Ctrl, or Alt state and
            // avoids a selection that keeps running after focus returns.
            EndSelection();

            if (shiftDown)
            {
                this.shiftDown = false;
                UpdateCursor();
            }

            this.altDown = false;
            this.controlDown = false;
            this.altGrDown = false;
        }

        #endregion

        #region scrolling

        /// <summary>
        /// Scrolls the history buffer by a specified amount of rows.
        /// </summary>
        /// <include file="Help.xml" path='doc/item[@type="method" and @name="Scroll"]/*'/>
        public void Scroll(int rows)
        {
            this.view.XL(this.view.NL + rows);
            UpdateScrollBar();
        }

        /// <summary>
        /// Occurs when the mouse wheel moves while the control has focus.
        /// </summary>
        /// <include file="Help.xml" path='doc/item[@type="method" and @name="OnMouseWheel"]/*'/>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each 120 units of wheel delta scroll one row. A partial delta below 120 is truncated
            // to zero.
            Scroll(e.Delta / 120);
        }

        #endregion

        #region graphics

        /// <summary>
        /// Draws a scanline.
        /// </summary>
        [SecuritySafeCritical]
        private void DrawRegion(TerminalGraphics graphics, int left, int top, int right, int bottom)
        {
            int x = left / view.ZK;
            int y = top / view.AL;
            // Pixel bounds are converted to whole cells, rounding the right and bottom edges up.
            // For example, with 8-pixel cells, pixels 5 to 20 span cells 0 through 2, so deltaX is
            // 3.
            int deltaX = (right - 1) / view.ZK + 1 - x;
            int deltaY = (bottom - 1) / view.AL + 1 - y;

            view.MM(graphics, view.YK, x, y, deltaX, deltaY);
        }

        /// <summary>
        /// Returns the current control dimensions in character cells.
        /// </summary>
        private void GetFittingScreenSize(out int columns, out int rows)
        {
            columns = Width;
            rows = Height;
            // reserve space for vertical scrollbar
            if (scrollBarEnabled)
                columns -= this.scrollBar.Width;

            columns /= view.ZK;
            rows /= view.AL;

            // The size is clamped to 8..1024 columns and 6..1024 rows, so a tiny or hidden control
            // still yields a usable screen.
            columns = Math.Min(Math.Max(columns, 8), 1024);
            rows = Math.Min(Math.Max(rows, 6), 1024);
        }

        #endregion

        #region resizing

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RequestResize();
        }

        /// <summary>
        /// Sets a flag to refresh the screen size in the deferred timer.
        /// </summary>
        private void RequestResize()
        {
            // the constructor creates the window handle before the scroll bar and the timer, and
            // the resizes that come meanwhile have nothing to fit yet
            if (!autoAdjustTerminalSize || this.deferredTimer == null)
                return;
            int columns, rows;
            GetFittingScreenSize(out columns, out rows);
            if (columns != this.view.KG || rows != this.view.LG)
            {
                // Resizes are debounced: every change in size pushes the deadline 500 ms further
                // out, so dragging a window edge resizes the screen only once.
                resizeDueTime = Environment.TickCount + 500;
                resizePending = true;
                deferredTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Refreshes the screen size from the deferred timer.
        /// </summary>
        private void ApplyResize()
        {
            // The timer keeps ticking every 100 ms until the deadline passes. TickCount wraparound
            // would make this comparison misbehave.
            if (Environment.TickCount < resizeDueTime)
                return;
            resizePending = false;
            if (!autoAdjustTerminalSize)
                return;
            Form form = this.TopLevelControl as Form;

            // A control with no Form at its top is only resized when it is hosted by the adapter
            // named here.
            if (form == null)
            {
                Control root = this.GetRootControl();
                if (root == null || root.GetType().Name != "WinFormsAdapter")
                    return;
            }
            else
            {
                // A minimized form reports a tiny client size. Resizing then would shrink the
                // remote screen.
                if (form.WindowState == FormWindowState.Minimized)
                    return;
            }
            int columns, rows;
            GetFittingScreenSize(out columns, out rows);

            ResizeScreen(columns, rows);
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Performs deferred resizing and scroll bar updates.
        /// </summary>
        private void OnDeferredTimerTick(object sender, EventArgs e)
        {
            try
            {
                lock (view.PI)
                {
                    if (this.resizePending)
                    {
                        ApplyResize();
                    }
                    if (this.scrollBarUpdatePending)
                    {
                        UpdateScrollBar();
                    }
                    // The timer runs only while some deferred work is still pending.
                    this.deferredTimer.Enabled = this.scrollBarUpdatePending || this.resizePending;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Resizes the screen to desired number of columns and rows.
        /// </summary>
        /// <param name="columns">Screen length (number of columns).</param>
        /// <param name="rows">Screen height (number of rows).</param>
        private void ResizeScreen(int columns, int rows)
        {
            if (columns != view.KG || rows != view.LG)
            {
                view.FL(columns, rows);
                Refresh();
                // The new size is sent to the channel after the local view has changed, so it
                // receives the clamped size the view actually applied.
                channelMonitor.SetTerminalSize(view.KG, view.LG);
                OnScreenResize(new ScreenResizeEventArgs());
            }
        }

        /// <summary>
        /// Retrieves the topmost control (to look for an adapter).
        /// </summary>
        private Control GetRootControl()
        {
            Control control = this;
            while (control.Parent != null)
                control = control.Parent;
            return control;
        }

        #endregion

        #region sending data

        /// <summary>
        /// Sends a pressed key (<see cref="ConsoleKeyInfo"/>) to the server
        /// </summary>
        private void SendKey(char keyChar)
        {
            if (!scripting.IsChannelOpened)
                return;
            try
            {
                scripting.Send(new System.ConsoleKeyInfo(keyChar, (System.ConsoleKey)keyCode, this.shiftDown, this.altDown && !this.altGrDown, this.controlDown));
            }
            catch (Exception ex)
            {
                if (ex is TerminalException && (!scripting.IsChannelOpened))
                    return;
                HandleException(ex);
            }
        }

        /// <summary>
        /// Sends a string to the server.
        /// </summary>
        private void SendText(string text)
        {
            if (!scripting.IsChannelOpened)
                return;
            try
            {
                scripting.Send(text);
            }
            catch (Exception ex)
            {
                if (ex is TerminalException && (!scripting.IsChannelOpened))
                    return;
                HandleException(ex);
            }
        }

        /// <summary>
        /// Sends a mouse event to the server.
        /// </summary>
        private void SendMouse(int column, int row, TerminalMouseButtons button, MouseEventType eventType)
        {
            if (!scripting.IsChannelOpened)
                return;
            try
            {
                MouseTrackingMode tracking = view.JG;
                TerminalMouseEvent events = tracking == MouseTrackingMode.A ? 0 : tracking == MouseTrackingMode.B ? TerminalMouseEvent.Down
                    : tracking == MouseTrackingMode.C ? TerminalMouseEvent.Down | TerminalMouseEvent.Up : TerminalMouseEvent.Down | TerminalMouseEvent.Up | TerminalMouseEvent.Move;
                scripting.SendMouseEscSequence(column, row, events, button, eventType, this.controlDown, this.shiftDown, this.altDown);
            }
            catch (Exception ex)
            {
                if (ex is TerminalException && (!scripting.IsChannelOpened))
                    return;
                HandleException(ex);
            }
        }

        #endregion

        #region DVB

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="DVB.KI"]/member[1]/node()'/>
        void ITerminalSession.NotifyDisconnected()
        {
            if (InvokeRequired)
            {
                // BeginInvoke is used instead of Invoke so a worker thread raising Disconnected
                // does not block waiting on the UI thread.
                IAsyncResult rr = BeginInvoke(new Action(RaiseDisconnected));
                return;
            }
            RaiseDisconnected();
        }

        private void RaiseDisconnected()
        {
            OnDisconnected(EventArgs.Empty);
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="DVB.JI"]/member[1]/node()'/>
        void ITerminalSession.ReportError(Exception error)
        {
            if (InvokeRequired)
            {
                IAsyncResult rr = BeginInvoke(new Action<Exception>(HandleException), error);
                return;
            }
            HandleException(error);
        }

        /// <summary>
        /// Handles exceptions (if user is attached to
        /// <see cref="ProcessingError"/> event, he becomes the handler).
        /// </summary>
        private void HandleException(Exception error)
        {
            if (error != null)
            {
                ErrorEventArgs e = new ErrorEventArgs(error);
                this.OnProcessingError(e);
                bool channelClosed = false;
                try
                {
                    ShellChannel channel = this.channelMonitor.Channel;
                    if (channel != null)
                    {
                        // A connection state of 0 is treated as closed, and a failed state query
                        // is treated the same way. Either case unbinds the channel and raises
                        // Disconnected.
                        if ((int) channel.GetConnectionState() == 0)
                            channelClosed = true;
                    }
                }
                catch
                {
                    channelClosed = true;
                }
                if (channelClosed)
                {
                    channelMonitor.Bind( null);
                    RaiseDisconnected();
                }
                // An unhandled error is rethrown unless an inner exception in its chain is a
                // connection reset (WSAECONNRESET, 10054), which is treated as a normal
                // disconnect.
                if (!e.Handled)
                {
                    // if WSAECONNRESET, don't throw
                    Exception ex = error;
                    System.Net.Sockets.SocketException sockEx;
                    do
                    {
                        sockEx = ex as System.Net.Sockets.SocketException;
                        ex = ex.InnerException;
                    } while (ex != null && sockEx == null);

                    if (sockEx == null || sockEx.ErrorCode != 10054)
                    {
                        throw error;
                    }
                }
            }
        }

        #endregion

        #region exception handling

        /// <summary>
        /// Throws an <see cref="ObjectDisposedException"/> if current instance has been disposed.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(typeof(TerminalControl).Name);
        }

        #endregion

        #endregion

        #region interface

        /// <overloads>
        /// Determines how to handle keystrokes which are registered shortcut keys of
        /// the application (e.g. CTRL+O can activate a menu item).
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="SuppressShortcutKeys"]/overloads/*'/>
        [DefaultValue(false)]
        [Browsable(true)]
        [Description("Determines how to handle keystrokes which are registered shortcut keys of the application (e.g. CTRL+O can activate a menu item).")]
        public bool SuppressShortcutKeys
        {
            get { return this.suppressShortcutKeys; }
            set { this.suppressShortcutKeys = value; }
        }

        /// <overloads>
        /// Determines how to handle the ALT key (typically ALT activates Menu).
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="SuppressAltAsMenuKey"]/overloads/*'/>
        /// <summary>
        /// If set, the ALT key will not be passed to the pipeline as a menu command like it usually would.
        /// </summary>
        [DefaultValue(false)]
        [Description("Determines how to handle the ALT key (typically ALT activates Menu).")]
        [Browsable(true)]
        public bool SuppressAltAsMenuKey
        {
            get { return this.suppressAltAsMenuKey; }
            set { this.suppressAltAsMenuKey = value; }
        }

        /// <overloads>
        /// Enables or disables user input.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="UserInputEnabled"]/overloads/*'/>
        /// <value>
        /// A bool value.
        /// </value>
        [Browsable(true)]
        [Description("Enables or disables user input.")]
        [DefaultValue(true)]
        public bool UserInputEnabled
        {
            get { return this.userInputEnabled; }
            set { this.userInputEnabled = value; }
        }

        /// <overloads>
        /// Enables or disables automatic terminal size adjustments.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="property" and @name="AutoAdjustTerminalSize"]/overloads/*'/>
        [Browsable(true)]
        [Description("Enables or disables automatic terminal size adjustments.")]
        [DefaultValue(true)]
        public bool AutoAdjustTerminalSize
        {
            get { return this.autoAdjustTerminalSize; }
            set { this.autoAdjustTerminalSize = value; }
        }

        /// <overloads>
        /// Enables or disables scroll bar.
        /// </overloads>
        [Description("Enables or disables scroll bar.")]
        [Browsable(true)]
        [DefaultValue(true)]
        public bool ScrollBarEnabled
        {
            get { return this.scrollBarEnabled; }
            set
            {
                if (scrollBarEnabled)
                {
                    if (value == false)
                        this.scrollBar.Visible = scrollBarEnabled = false;
                }
                else
                {
                    if (value == true)
                    {
                        this.scrollBar.Visible = scrollBarEnabled = true;
                        UpdateScrollBar();
                    }
                }
            }
        }

        /// <overloads>
        /// Enables or disables scrollback reset on display activity (when received any data).
        /// </overloads>
        [Browsable(true)]
        [Description("Enables or disables scrollback reset on display activity (when received any data).")]
        [DefaultValue(true)]
        public bool ScrollbackResetOnDisplayActivity
        {
            get { return this.scrollbackResetOnDisplayActivity; }
            set { this.scrollbackResetOnDisplayActivity = value; }
        }

        /// <overloads>
        /// Enables or disables right-mouse-button paste functionality.
        /// </overloads>
        [DefaultValue(true)]
        [Browsable(true)]
        [Description("Enables or disables right-mouse-button paste functionality.")]
        public bool MousePasteEnabled
        {
            get { return !this.mousePasteDisabled; }
            set { this.mousePasteDisabled = !value; }
        }

        /// <overloads>
        /// Copy selected text into clipboard automatically or not.
        /// </overloads>
        [Description("Gets or sets a value whether to copy selected text into clipboard automatically or not.")]
        [DefaultValue(true)]
        public bool MouseSelectionCopiesToClipboard
        {
            get { return this.mouseSelectionCopiesToClipboard; }
            set { this.mouseSelectionCopiesToClipboard = value; }
        }

        /// <overloads>
        /// Gets or sets text selection mode.
        /// </overloads>
        [Browsable(true), Description("Gets or sets text selection mode."), DefaultValue(TextSelectionMode.Standard)]
        public TextSelectionMode SelectionMode
        {
            get { return this.selectionMode; }
            set { this.selectionMode = value; }
        }

        /// <overloads>
        /// Gets or sets text cursor blinking interval.
        /// </overloads>
        [DefaultValue(0), Browsable(true),
         Description("Gets or sets text cursor blinking interval.")]
        public int CursorBlinkingInterval
        {
            get
            {
                lock (syncRoot)
                {
                    if (cursorBlinkTimer != null && (cursorBlinkTimer.Enabled))
                        return cursorBlinkTimer.Interval;
                    else
                        return 0;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    // Intervals below 100 ms turn blinking off and leave the cursor in its
                    // non-blinking phase.
                    if (value < 100)
                    {
                        // stop cursor blinking
                        cursorBlinkPhase = false;
                        if (cursorBlinkTimer != null)
                        {
                            if (cursorBlinkTimer.Enabled)
                                cursorBlinkTimer.Stop();
                        }
                    }
                    else
                    {
                        // 100ms or longer needed for blinking
                        if (cursorBlinkTimer == null)
                        {
                            cursorBlinkTimer = new System.Windows.Forms.Timer();
                            cursorBlinkTimer.Tick += OnCursorBlinkTick;
                        }

                        cursorBlinkTimer.Interval = value;
                        if (!cursorBlinkTimer.Enabled)
                            cursorBlinkTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Invoked when CursorBlinkingInterval milliseconds have elapsed.
        /// </summary>
        private void OnCursorBlinkTick(object sender, EventArgs e)
        {
            cursorBlinkPhase = !cursorBlinkPhase;
            view.IM();
        }

        /// <overloads>
        /// Gets size of a terminal cell in pixels.
        /// </overloads>
        [Browsable(false)]
        public System.Drawing.Size CellSize
        {
            get
            {
                return new System.Drawing.Size(view.ZK, view.AL);
            }
        }

        /// <overloads>
        /// Gets access to terminal screen (cells and other text data).
        /// </overloads>
        [Browsable(false)]
        public TerminalScreen Screen
        {
            get
            {
                return this.screen;
            }
        }

        /// <summary>
        /// Gets the scripting component.
        /// </summary>
        public Scripting Scripting
        {
            get
            {
                return this.scripting;
            }
        }

        /// <overloads>
        /// Gets or sets font description.
        /// </overloads>
        [Browsable(false)]
        public TerminalFont TerminalFont
        {
            get { return this.view.YK; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                EnsureNotDisposed();
                // If the cell size is unchanged, no resize will happen and redraw the screen, so
                // an explicit Refresh is needed to show the new glyphs.
                bool defaultCellSize = view.YK.Width == value.Width && this.view.YK.Height == value.Height;
                this.view.YK = value;
                // Setting the due time to now and calling the tick handler directly applies the
                // resize at once instead of waiting for the timer.
                resizePending = true;
                resizeDueTime = Environment.TickCount;
                OnDeferredTimerTick(this, EventArgs.Empty);
                if (!autoAdjustTerminalSize || defaultCellSize)
                    Refresh();
            }
        }

        /// <summary>
        /// Not used:
        /// TerminalControl has its own mechanism
        /// for displaying text strings.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <overloads>
        /// Font of the terminal; sets <see cref="TerminalFont"/>.
        /// </overloads>
        [Browsable(true)]
        public override Font Font
        {
            get { return this.view.YK.Font; }
            set
            {
                if (value == null)
                    TerminalFont = TerminalFont.FontX;
                else
                    TerminalFont = new TerminalFont(value);
            }
        }

        /// <include file="Help.xml" path='doc/item[@type="property" and @name="Palette"]/overloads/*'/>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TerminalPalette Palette
        {
            get { return this.view.JL; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                EnsureNotDisposed();
                this.view.JL = value;
            }
        }

        [Description("Gets or sets terminal options.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TerminalOptions Options
        {
            get { return this.options; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                EnsureNotDisposed();

                // Assigning the instance already in use is a no-op. Any other value is copied, so
                // changes made later to the caller's object have no effect here.
                if (value == this.options)
                    return;

                // get a copy for myself
                this.options = value.Validate();

                // refresh nested structures
                this.scripting.SetTerminalOptions(this.options);
                this.channelMonitor.SetOptions(this.options);
                this.view.XK(this.options);
                this.screen.ApplyOptions(this.options);
            }
        }

        /// <summary>
        /// Writer that should be used to log all incoming traffic (can be null).
        /// </summary>
        [Browsable(false)]
        public TextWriter Recorder
        {
            get { return this.recorder; }
            set
            {
                this.recorder = value;
                scripting.SetEmulationShouldLog(value);
            }
        }

        internal void XN(IScreen target)
        {
            target.Resize(view.KG, view.LG);
            this.view.DL = target;
        }

        /// <overloads>
        /// Sets size of the terminal screen.
        /// </overloads>
        /// <param name="columns">See <see cref="TerminalScreen.Width"/>.</param>
        /// <param name="rows">See <see cref="TerminalScreen.Height"/>.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="columns"/> or <paramref name="rows"/> is less than 1 or greater than 1023.</exception>
        /// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
        public void SetScreenSize(int columns, int rows)
        {
            // Sizes must be 1 to 1023. GetFittingScreenSize can still produce 1024.
            if (columns <= 0 || columns >= 1024)
                throw ExceptionTools.CreateArgumentOutOfRangeException("columns", columns, "Argument is out of range of valid values.");
            if (rows <= 0 || rows >= 1024)
                throw ExceptionTools.CreateArgumentOutOfRangeException("rows", rows, "Argument is out of range of valid values.");

            EnsureNotDisposed();

            // The control is sized first. When auto-adjust is on, the screen size is then derived
            // from that new pixel size.
            this.Size = GetControlSize(columns, rows);
            if (autoAdjustTerminalSize)
            {
                // apply the new size through the deferred resize
                resizePending = true;
                resizeDueTime = Environment.TickCount;
                OnDeferredTimerTick(this, EventArgs.Empty);
            }
            else
            {
                ResizeScreen(columns, rows);
            }
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="GetControlSize"]/*'/>
        public Size GetControlSize(int columns, int rows)
        {
            EnsureNotDisposed();

            int width = columns * this.view.ZK;
            int height = rows * this.view.AL;
            if (scrollBarEnabled)
                width += this.scrollBar.Width;

            return new Size(width, height);
        }

        ILogWriterProvider ITerminalSession.LogWriterProvider { get { return this.logWriterProvider; } }

        void ITerminalSession.Log(LogLevel level, string source, string message, byte[] data, int offset, int count)
        {
            ILogWriterProvider _p = this.logWriterProvider;
            ILogWriter _w = null;
            if (_p != null) _w = _p.LogWriter;
            if (_w != null)
            {
                if (_w.Level <= level)
                    _w.Write(level, GetType(), 0, source, message, data, offset, count);
            }
        }

        void ITerminalSession.Log(LogLevel level, string source, string format, params object[] args)
        {
            ILogWriterProvider _p = this.logWriterProvider;
            ILogWriter _w = null;
            if (_p != null) _w = _p.LogWriter;
            if (_w != null)
            {
                if (_w.Level <= level)
                {
                    string _m;
                    if (args == null || args.Length == 0)
                        _m = format;
                    else
                        _m = string.Format(format, args);
                    _w.Write(level, GetType(), 0, source, _m);
                }
            }
        }

        /// <overloads>
        /// Binds a <see cref="ShellChannel"/> instance to an instance, which implements
        /// terminal functionality.
        /// </overloads>
        [BackgroundOperation(BothStyles = true)]
        public void Bind(IShellChannelFactory factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            EnsureNotDisposed();

            if (channelMonitor.U)
                throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

            BindCore(factory);
        }

        private void BindCore(IShellChannelFactory factory)
        {
            lock (syncRoot)
            {
                EnsureNotDisposed();

                // The check is repeated under the lock because the public entry points test it
                // unlocked, and an asynchronous bind runs later.
                if (channelMonitor.U)
                    throw new TerminalException(TerminalExceptionStatus.OperationFailure,
                                                "The terminal is already bound to a channel.");

                ShellChannel c = factory.CreateShellChannel(options, this.view.KG, this.view.LG);
                this.channelMonitor.Bind(c);
                logWriterProvider = factory as ILogWriterProvider;

                if (automaticProcessing)
                    scripting.StartBackgroundDataProcessing();
            }
        }

        /// <overloads>
        /// Releases the bound channel.
        /// </overloads>
        public void Unbind()
        {
            bool disconnected = false;
            lock (syncRoot)
            {
                EnsureNotDisposed();

                if (channelMonitor.U)
                {
                    if (automaticProcessing)
                        StopProcessing();

                    channelMonitor.DB();
                    disconnected = true;
                    logWriterProvider = null;
                }
            }

            // Disconnected is raised outside the lock so handlers may call back into this control.
            if (disconnected)
                ((ITerminalSession)this).NotifyDisconnected();
        }

        #region read-only

        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        [System.Obsolete("This property is obsolete. Use DataProcessingMode instead.")]
        public TerminaProcessingMode ProcessingMode
        {
            get { return (TerminaProcessingMode) DataProcessingMode; }
        }

        [System.Obsolete("This method is obsolete. Use SetDataProcessingMode instead.")]
        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        public void SetProcessingMode(TerminaProcessingMode mode)
        {
            SetDataProcessingMode((DataProcessingMode) mode);
        }

        /// <overloads>
        /// Gets the mode of processing incoming data.
        /// </overloads>
        [Browsable(false)]
        public DataProcessingMode DataProcessingMode
        {
            get { return (automaticProcessing) ? DataProcessingMode.Automatic : DataProcessingMode.None; }
        }

        public void SetDataProcessingMode(DataProcessingMode mode)
        {
            lock (syncRoot)
            {
                bool newMode = (mode == DataProcessingMode.Automatic);
                if (automaticProcessing == newMode)
                    return;
                automaticProcessing = newMode;
                if (channelMonitor.U)
                {
                    if (automaticProcessing)
                        scripting.StartBackgroundDataProcessing();
                    else
                        StopProcessing();
                }
            }
        }

        /// <summary>
        /// Stops automatic processing; on the UI thread, queued handler invocations
        /// are delivered meanwhile.
        /// </summary>
        private void StopProcessing()
        {
            bool s = InvokeRequired == false;
            Action pd = null;
            if (s)
            {
                // On the UI thread, the queued-invocation flush is handed to the stop routine and
                // new handler invocations are queued. Without this, a worker blocked in Invoke
                // while the UI thread waits for it to stop would deadlock.
                pd = deferredInvokes.ProcessAll;
                lock (invokeLock)
                {
                    deferInvokes = true;
                }
            }

            try
            {
                scripting.StopBackgroundProcessing(pd);
            }
            finally
            {
                if (s)
                {
                    // deliver queued handler invocations
                    deferredInvokes.ProcessAll();
                    lock (invokeLock)
                    {
                        deferInvokes = false;
                    }
                }
            }
        }

        #endregion

        // synchronous methods for Process, Expect
        #region synchronous

        /// <summary>
        /// Waits for a data string pattern.
        /// </summary>
        [Obsolete("Expect is deprecated, please use Scripting.WaitFor with ScriptEvents.FromString instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public bool Expect(string response, int maximumWaitTime)
        {
            if (response == null)
                throw new ArgumentNullException("response", "String cannot be null.");
            if (response.Length == 0)
                throw new ArgumentException("String cannot have zero length.", "response");

            EnsureNotDisposed();
            if (!channelMonitor.U)
                return false;

            if (maximumWaitTime < 0)
                maximumWaitTime = 0;

            // The wait ends at a fixed deadline, and each pass waits only for the time left. Once
            // no time is left, one last read ends the loop.
            int time = System.Environment.TickCount + maximumWaitTime;
            bool found = false;
            do
            {
                int maximumWaitInterval = time - Environment.TickCount;
                int r = scripting.ReadData(maximumWaitInterval);
                if (r < 0)
                    break;
                if (r == 0)
                    break;

                TerminalState state = scripting.Process();
                string data = scripting.ReceivedDataInternal;
                // Only data ending with the pattern counts as a match. A pattern in the middle of
                // a chunk is missed.
                if (data.EndsWith(response))
                {
                    found = true;
                    break;
                }
                if (maximumWaitInterval <= 0)
                    break;
            } while (true);
            return found;
        }

        /// <overloads>
        /// Using callbacks is the preferred way of data processing.
        /// </overloads>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Process is deprecated, please use Scripting.Process instead.")]
        public TerminalState Process()
        {
            return Process(0);
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="Process.Infinite.Second"]/member[1]/node()'/>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Process is deprecated, please use Scripting.Process instead.")]
        public TerminalState Process(int maximumWaitTime)
        {
            EnsureNotDisposed();
            if (!channelMonitor.U)
                return TerminalState.Disconnected;

            int r = scripting.ReadData(maximumWaitTime);
            if (r > 0)
            {
                TerminalState state = this.scripting.Process();
                return TerminalState.DataReceived;
            }
            else if (r < 0)
            {
                return TerminalState.Disconnected;
            }
            else
            {
                return TerminalState.NoDataAvailable;
            }
        }

        /// <include file="Help.xml" path='doc/item[@type="function" and @name="Process"]/member[1]/node()'/>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Process is deprecated, please use Scripting.Process instead.")]
        public TerminalState Process(TimeSpan maximumWaitTime)
        {
            double _m = maximumWaitTime.TotalMilliseconds;
            int _c;
            // The wait is clamped to 0..3600000 ms, one hour, before it is converted to int.
            if (_m >= 3600000)
                _c = 3600000;
            else if (_m <= 0)
                _c = 0;
            else
                _c = (int)_m;
            return Process(_c);
        }

        #endregion

        #region sending data

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SendToServer1"]/*'/>
        [Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendToServer(ConsoleKeyInfo key)
        {
            EnsureNotDisposed();
            scripting.Send(key);
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SendToServer2"]/*'/>
        [Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendToServer(FunctionKey key)
        {
            EnsureNotDisposed();
            scripting.Send(key);
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SendToServer3"]/*'/>
        [Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendToServer(FunctionKey key, ConsoleModifiers modifiers)
        {
            EnsureNotDisposed();
            scripting.Send(key, modifiers);
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SendToServer4"]/*'/>
        [Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendToServer(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            EnsureNotDisposed();
            scripting.Send(text);
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SendToServer.Data"]/*'/>
        [Obsolete("SendToServer is deprecated, please use Scripting.SendData instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendToServer(byte[] data, int offset, int count)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (offset + count > data.Length)
                throw new ArgumentException("The sum of offset and count is larger than the buffer length.");

            EnsureNotDisposed();
            scripting.SendData(data, offset, count);
        }

        /// <overloads>
        /// Sends a break to the remote shell.
        /// </overloads>
        [Obsolete("SendBreak is deprecated, please use Scripting.SendBreak instead.")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void SendBreak(int breakLength)
        {
            EnsureNotDisposed();
            scripting.SendBreak(breakLength);
        }

        #endregion

        #region saving

        /// <summary>
        /// Captures the content of this instance to a stream.
        /// </summary>
        [SecuritySafeCritical]
        public void Save(Stream output, TerminalCaptureFormat format, TerminalCaptureOptions options)
        {
            if (output == null)
                throw new ArgumentNullException("output");
            EnsureNotDisposed();
            this.view.RM(output, format, options, this.view.YK, TerminalCaptureBuffer.A);
        }

        /// <summary>
        /// Captures the content of this instance to a file.
        /// </summary>
        [SecuritySafeCritical]
        public void Save(string path, TerminalCaptureFormat format, TerminalCaptureOptions options)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            EnsureNotDisposed();
            using (Stream stream = File.Create(path))
                Save(stream, format, options);
        }

        /// <summary>
        /// Captures the content of this instance to a stream. No options can be specified.
        /// </summary>
        [SecuritySafeCritical]
        public void Save(Stream output, TerminalCaptureFormat format)
        {
            Save(output, format, TerminalCaptureOptions.None);
        }

        /// <summary>
        /// Captures the content of this instance to a file. No options can be specified.
        /// </summary>
        [SecuritySafeCritical]
        public void Save(string path, TerminalCaptureFormat format)
        {
            Save(path, format, TerminalCaptureOptions.None);
        }

        #endregion

        #region mouse selection

        /// <overloads>
        /// Returns selected text.
        /// </overloads>
        public string GetSelectedText()
        {
            return view.TL();
        }

        /// <overloads>
        /// Sets a new selection.
        /// </overloads>
        /// <include file="Help.xml" path='doc/item[@type="method" and @name="SetSelection"]/*'/>
        public void SetSelection(int startColumn, int startRow, int endColumn, int endRow)
        {
            if (selecting)
                return;
            view.WL(new Point(startColumn, startRow),
                 new Point(endColumn, endRow),
                 selectionMode,
                 SelectionUnit.A);
            OnSelectionChanged(new SelectionChangedEventArgs());
        }

        /// <include file="Help.xml" path='doc/item[@type="method" and @name="ResetSelection"]/*'/>
        public void ResetSelection()
        {
            // An empty Standard selection clears it; an empty Block one would keep cell (0, 0).
            if (selecting)
                return;
            view.WL(Point.Empty, Point.Empty, TextSelectionMode.Standard, SelectionUnit.A);
            OnSelectionChanged(new SelectionChangedEventArgs());
        }
        #endregion
        #region asynchronous

        // map synchronous methods onto asynchronous
        static IAsyncResult BeginAsyncMethod(bool bKeepStrong, TerminalControl obj, TerminalControl.AsyncMethod atype, AsyncCallback callback, object state, params object[] args)
        {
            var ares = new InvokerAsyncResult(bKeepStrong, new InvokerAsyncResult.Executor(InvokeAsyncMethod), obj, atype, null, callback, state, args);
            ares.Schedule();
            return ares;
        }

        /// <summary>
        /// Finishes operation started by <c>BeginAsync</c>*, returns it's result
        /// and the exception (if any).
        /// </summary>
        static object EndAsyncMethodEx(IAsyncResult ar, TerminalControl obj, string methodName, out Exception error, params Enum[] expectedTypes)
        {
            var ares = InvokerAsyncResult.Extract(ar, obj, methodName, expectedTypes);
            error = ares.Exception;
            return ares.Result;
        }

        /// <summary>
        /// Finishes operation started by <c>BeginAsync</c>*, returns it's result
        /// or throws appropriate exception.
        /// </summary>
        static object EndAsyncMethod(IAsyncResult ar, TerminalControl obj, string methodName, params Enum[] expectedTypes)
        {
            Exception ex;
            object rv = TerminalControl.EndAsyncMethodEx(ar, obj, methodName, out ex, expectedTypes);
            if (ex != null)
                throw ex;
            return rv;
        }

        static bool TryEndAsyncMethod(object objToLock, TerminalControl.AsyncMethod typeId)
        {
            return false;
        }

        static object InvokeAsyncMethod(object target, Enum typeId, object[] args)
        {
            TerminalControl obj = (TerminalControl)target;
            switch ((TerminalControl.AsyncMethod)typeId)
            {
                case TerminalControl.AsyncMethod.Bind:
                    {
                        obj.BindCore ((IShellChannelFactory)args[0]);
                        return null;
                    }


                default:
                    {
                        throw new InvalidOperationException("Invalid asynchronous method.");
                    }
            }
        }

        private static Task<T0> ToTask<T0, T1>(TerminalControl obj, TerminalControl.AsyncMethod typeId, Func<T0, T1> func, object asyncState, params object[] args)
        {
            // Create task completion source
            var tcs = new TaskCompletionSource<T0>(asyncState);

            // Decide whether to observe task completion
            bool observeCompletion = TerminalControl.TryEndAsyncMethod(obj, typeId);

            AsyncCallback cb = (ar) =>
            {
                try
                {
                    Exception error;
                    object result = EndAsyncMethodEx(ar, obj, null, out error, typeId);

                    if (error == null) // task completed
                    {
                        T0 result2;
                        if (func != null)
                            result2 = func((T1)result);
                        else
                            result2 = (T0)result;

                        bool ugly = tcs.TrySetResult(result2);
                    }
                    else if (error is OperationCanceledException) // task canceled
                    {
                        bool ugly;
                        ugly = tcs.TrySetCanceled();
                    }
                    else // task failed
                    {
                        bool ugly;
                        ugly = tcs.TrySetException(error);
                    }
                }
                catch (OperationCanceledException)
                {
                    bool ugly;
                    ugly = tcs.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    bool ugly;
                    ugly = tcs.TrySetException(ex);
                }

                // Observe the exception (if any).
                if (observeCompletion)
                {
                    AggregateException observed = tcs.Task.Exception;
                }
            };

            // Make asynchronous call.
            IAsyncResult iar = TerminalControl.BeginAsyncMethod(true, obj, typeId, cb, asyncState, args);

            // Return the task.
            return tcs.Task;
        }
        static Task<T0> ToTask<T0>(TerminalControl obj, TerminalControl.AsyncMethod typeId, object asyncState, params object[] args)
        {
            return ToTask<T0, T0>(obj, typeId, null, asyncState, args);
        }

        /// <overloads>
        /// Binds a <see cref="ShellChannel"/> instance to an instance, which implements
        /// terminal functionality.
        /// </overloads>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public IAsyncResult BeginBind(IShellChannelFactory factory, AsyncCallback callback, object state)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            EnsureNotDisposed();

            if (channelMonitor.U)
                throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

            return BeginAsyncMethod(false, this, TerminalControl.AsyncMethod.Bind, callback, state, factory);
        }

        /// <summary>
        /// Binds channel asynchronously.
        /// </summary>
        public Task BindAsync(IShellChannelFactory factory, Object state = null)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            EnsureNotDisposed();

            if (channelMonitor.U)
                throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

            return ToTask<Object>(this, TerminalControl.AsyncMethod.Bind, state, factory);
        }

        /// <summary>
        /// Finishes asynchronous Bind.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void EndBind(IAsyncResult asyncResult)
        {
            object rr = EndAsyncMethod(asyncResult, this, "Bind", TerminalControl.AsyncMethod.Bind);
        }
        #endregion
        #endregion

        bool ITerminal.IsDisposed { get { return IsDisposed; } }
    }
}
