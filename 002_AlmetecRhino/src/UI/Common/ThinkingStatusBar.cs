/*
 * Shows a one-line status label whose text comes from a ThinkingStatusAnimator, and runs a UI
 * timer only while the animator says it is animating. SetStatus and Stop pass the change to the
 * animator, copy its DisplayText into the label, then call SyncTimer to start or tear down the
 * timer. Each tick advances the animator and refreshes the label. Both public calls are posted to
 * the UI thread when an Eto application exists, and are dropped once the label is disposed.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Almetec.Core.Helpers;

namespace Almetec.Rhino.UI.Common
{
    /// <summary>
    /// Status bar shown while the AI is thinking. Displays a text with animation below the input area.
    /// </summary>
    public class ThinkingStatusBar : Panel
    {
        private readonly ThinkingStatusAnimator _animator = new();
        private readonly Label _statusLabel;
        private UITimer? _timer;

        public ThinkingStatusBar()
        {
            _statusLabel = new Label
            {
                Text = _animator.DisplayText,
                Font = new Font(SystemFont.Default, 10),
                Height = 20
            };
            Content = _statusLabel;
        }

        /// <summary>
        /// Sets the status text. If <paramref name="animate"/> is true, the animator animates the text.
        /// </summary>
        public void SetStatus(string message, bool animate = false)
        {
            InvokeOnUI(() =>
            {
                _animator.SetStatus(message, animate);
                _statusLabel.Text = _animator.DisplayText;
                SyncTimer();
            });
        }

        /// <summary>
        /// Stops the animation.
        /// </summary>
        public void Stop()
        {
            InvokeOnUI(() =>
            {
                _animator.Stop();
                _statusLabel.Text = _animator.DisplayText;
                SyncTimer();
            });
        }


        private void SyncTimer()
        {
            // A timer is created only when none exists, so repeated SetStatus calls with animate
            // true keep a single timer instead of stacking ticks.
            if (_animator.IsAnimating && _timer == null)
            {
                _timer = new UITimer { Interval = ThinkingAnimationHelper.AnimationIntervalSeconds };
                _timer.Elapsed += OnTimerTick;
                _timer.Start();
            }
            else if (!_animator.IsAnimating && _timer != null)
            {
                StopTimer();
            }
        }

        private void StopTimer()
        {
            if (_timer == null) return;
            _timer.Stop();
            _timer.Elapsed -= OnTimerTick;
            _timer.Dispose();
            _timer = null;
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // A tick can arrive after the label is torn down, so it is skipped rather than writing
            // to a disposed control.
            if (_statusLabel.IsDisposed) return;
            _animator.Tick();
            _statusLabel.Text = _animator.DisplayText;
        }

        private void InvokeOnUI(Action action)
        {
            // Disposal is checked before queuing and again inside the queued action, because the
            // label can be disposed between the post and the run. Without an application instance,
            // the action runs at once on the calling thread.
            if (_statusLabel.IsDisposed) return;
            if (Eto.Forms.Application.Instance != null)
                Eto.Forms.Application.Instance.AsyncInvoke(() => { if (!_statusLabel.IsDisposed) action(); });
            else
                action();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                StopTimer();
            base.Dispose(disposing);
        }
    }
}
