/*
 * A slide-to-confirm control raises StartRequested when its templated thumb is dragged past 85% of
 * its travel and released inside the control. A keyboard Enter or Space press followed by its
 * release also raises the event, as does a UI Automation Invoke, with no drag needed. The drag and
 * keyboard paths share _actionDispatched, so each gesture raises the event at most once, while the
 * Automation path skips that flag. When a drag ends, progress always returns to zero and the thumb
 * and fill bar snap back.
 */
namespace MeetingHelper.Windows.Controls;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

public sealed class SliderToStart : Control
{
    /// <summary>
    /// This is the fraction of travel that arms the commit, and it only needs to be reached once
    /// during a drag.
    /// </summary>
    private const double LaunchThreshold = 0.85;
    private Thumb? _thumb;
    private Border? _progressFill;
    private TextBlock? _trackLabel;
    private double _progress;
    /// <summary>
    /// This is set once progress reaches the threshold and cleared only at drag start or
    /// completion. Pulling the thumb back below 85% before release still commits.
    /// </summary>
    private bool _endpointLatched;
    /// <summary>
    /// This guards DispatchStartOnce and is cleared at each accepted key press and each drag start.
    /// </summary>
    private bool _actionDispatched;
    /// <summary>
    /// KeyUp acts only on the same key that started the gesture, so pressing Enter and then
    /// releasing Space does nothing.
    /// </summary>
    private Key? _pressedKey;

    public event EventHandler? StartRequested;

    static SliderToStart()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SliderToStart),
            new FrameworkPropertyMetadata(typeof(SliderToStart)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Unhook the previous template's thumb so that a re-applied template does not leave
        // handlers on the old element.
        if (_thumb is not null)
        {
            _thumb.DragDelta -= Thumb_DragDelta;
            _thumb.DragStarted -= Thumb_DragStarted;
            _thumb.DragCompleted -= Thumb_DragCompleted;
        }

        _thumb = GetTemplateChild("PART_Thumb") as Thumb;
        _progressFill = GetTemplateChild("ProgressFill") as Border;
        _trackLabel = GetTemplateChild("TrackLabel") as TextBlock;
        if (_thumb is not null)
        {
            _thumb.DragStarted += Thumb_DragStarted;
            _thumb.DragDelta += Thumb_DragDelta;
            _thumb.DragCompleted += Thumb_DragCompleted;
        }

        UpdateThumbPosition();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new SliderToStartAutomationPeer(this);

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateThumbPosition();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Auto-repeat is ignored, so holding the key still produces a single dispatch on release.
        if (!IsEnabled ||
            !IsKeyboardFocused ||
            e.Key is not (Key.Enter or Key.Space) ||
            e.IsRepeat)
        {
            return;
        }

        _actionDispatched = false;
        _pressedKey = e.Key;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (!IsEnabled || !IsKeyboardFocused || _pressedKey != e.Key)
        {
            return;
        }

        _pressedKey = null;
        e.Handled = true;
        DispatchStartOnce();
    }

    internal void InvokeFromAutomation()
    {
        // Automation clients may call from another thread, so the call is marshalled synchronously
        // to the UI thread at Input priority.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(InvokeFromAutomation, System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        if (!IsEnabled)
        {
            throw new ElementNotEnabledException();
        }

        // This raises the event directly rather than through DispatchStartOnce, so repeated
        // Automation invokes are not de-duplicated.
        StartRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Thumb_DragDelta(object? sender, DragDeltaEventArgs e)
    {
        // The travel is the control width minus the thumb width (or 60 if there is no thumb) minus
        // a 12-pixel margin, floored at 1 to avoid division by zero. For a 300-wide control with a
        // 60-wide thumb, the travel is 228, and a 114-pixel drag adds 0.5.
        var range = Math.Max(1, ActualWidth - (_thumb?.ActualWidth ?? 60) - 12);
        _progress = Math.Clamp(_progress + (e.HorizontalChange / range), 0, 1);
        if (_progress >= LaunchThreshold)
        {
            _endpointLatched = true;
        }

        UpdateThumbPosition();
    }

    private void Thumb_DragStarted(object? sender, DragStartedEventArgs e)
    {
        _progress = 0;
        _endpointLatched = false;
        _actionDispatched = false;
        UpdateThumbPosition();
        UpdateTrackFeedback();
    }

    private void Thumb_DragCompleted(object? sender, DragCompletedEventArgs e)
    {
        // The pointer must still be within the control's bounds, so dragging outside before
        // release cancels the start.
        var point = Mouse.GetPosition(this);
        var containsPointer = new Rect(RenderSize).Contains(point);
        var commit = IsEnabled && !e.Canceled && containsPointer && _endpointLatched;

        // State is reset before dispatching, so the thumb snaps back whether or not the start
        // commits.
        _progress = 0;
        _endpointLatched = false;
        UpdateThumbPosition();
        UpdateTrackFeedback();
        if (commit)
        {
            DispatchStartOnce();
        }
    }

    private void UpdateThumbPosition()
    {
        if (_thumb is null)
        {
            return;
        }

        var transform = _thumb.RenderTransform as TranslateTransform;
        if (transform is null)
        {
            transform = new TranslateTransform();
            _thumb.RenderTransform = transform;
        }

        // This uses the same travel as Thumb_DragDelta. With a travel of 228 and progress of 0.5,
        // X is 114.
        transform.X = Math.Max(0, ActualWidth - _thumb.ActualWidth - 12) * _progress;
        if (_progressFill is not null)
        {
            // The fill scales with the full control width, not the travel, so 0.5 on a 300-wide
            // control gives 150.
            var fillWidth = Math.Max(0, ActualWidth * _progress);
            // Animate over 65 ms only when system client-area animation is enabled and the control
            // is loaded, and otherwise set the width immediately.
            if (SystemParameters.ClientAreaAnimation && IsLoaded)
            {
                _progressFill.BeginAnimation(
                    WidthProperty,
                    new DoubleAnimation(fillWidth, TimeSpan.FromMilliseconds(65))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    });
            }
            else
            {
                _progressFill.Width = fillWidth;
            }
        }

        UpdateTrackFeedback();
    }

    private void UpdateTrackFeedback()
    {
        if (_trackLabel is not null)
        {
            _trackLabel.Text = _endpointLatched ? "Release to start Zoom" : "Slide to start Zoom";
        }
    }

    private void DispatchStartOnce()
    {
        if (!IsEnabled || _actionDispatched)
        {
            return;
        }

        _actionDispatched = true;
        StartRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This exposes the control as a Button with the Invoke pattern, so assistive tools can trigger
    /// a start without dragging.
    /// </summary>
    private sealed class SliderToStartAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly SliderToStart _owner;

        public SliderToStartAutomationPeer(SliderToStart owner)
            : base(owner)
        {
            _owner = owner;
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Button;

        protected override string GetClassNameCore() => nameof(SliderToStart);

        protected override string GetNameCore()
            => AutomationProperties.GetName(_owner) is { Length: > 0 } name ? name : "Slide to start Zoom";

        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        public void Invoke()
            => _owner.InvokeFromAutomation();
    }
}
