namespace Almetec.Core.Helpers;

/// <summary>
/// Implements status updates with the following transition logic:
///  - When not animating, the first status message initializes the animation and is shown immediately.
///  - While animating, messages are buffered as "pending" and only applied after the animation tick completes (to avoid flicker).
///  - If a new message arrives while one is pending, the pending slot is overwritten.
/// </summary>
public sealed class ThinkingStatusAnimator
{
    private string? _pendingMessage;
    private int _dotCount;
    private bool _isAnimating;
    private readonly string _idleText;

    private string _currentMessage = string.Empty;

    public ThinkingStatusAnimator(string? idleText = null)
    {
        _idleText = idleText ?? ThinkingAnimationHelper.DefaultStatusText;
        DisplayText = _idleText;
    }

    public string DisplayText { get; private set; }

    public bool IsAnimating => _isAnimating;

    public void SetStatus(string message, bool animate)
    {
        // A non-animated status stops the animation at once and discards any pending message; null
        // falls back to the idle text.
        if (!animate)
        {
            _isAnimating = false;
            _pendingMessage = null;
            DisplayText = message ?? _idleText;
            return;
        }

        var cleanMessage = message ?? string.Empty;

        // Starts at dot count 0, which displays three dots.
        if (!_isAnimating)
        {
            // First tick sets animation — show message immediately.
            _isAnimating = true;
            _currentMessage = cleanMessage;
            _pendingMessage = null;
            _dotCount = 0;
            DisplayText = ThinkingAnimationHelper.FormatStatusMessage(_currentMessage, _dotCount);
            return;
        }

        // Queue a pending message; the next animation tick will swap it in.
        if (cleanMessage == _currentMessage)
        {
            _pendingMessage = null;
            return;
        }

        // Overwrite any previous pending message (most recent wins).
        _pendingMessage = cleanMessage;
    }

    /// <summary>
    /// Advances the dots and swaps in the pending message in the same tick, so text and dots change
    /// together; does nothing while stopped.
    /// </summary>
    public void Tick()
    {
        if (!_isAnimating) return;

        _dotCount = ThinkingAnimationHelper.NextDotCount(_dotCount);

        if (_pendingMessage != null)
        {
            _currentMessage = _pendingMessage;
            _pendingMessage = null;
        }

        DisplayText = ThinkingAnimationHelper.FormatStatusMessage(_currentMessage, _dotCount);
    }

    /// <summary>
    /// Returns to idle text; the current message is kept but replaced on the next animation start.
    /// </summary>
    public void Stop()
    {
        _isAnimating = false;
        _pendingMessage = null;
        DisplayText = _idleText;
    }
}
