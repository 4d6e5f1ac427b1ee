/*
 * Tracks whether anything changed since the last check. MarkDirty sets a flag unless a suppression
 * scope is open, and ConsumeShouldAttribute reads and clears it. Suppress opens a nestable scope
 * whose disposal closes it again. One lock guards all state.
 */
namespace Almetec.Core.Services.Timeline;

public sealed class ManualChangeTracker {
    private readonly object _lock = new();
    private int _suppressionDepth;
    private bool _firstTurnPending = true;
    private bool _isDirty;

    public void MarkDirty() {
        lock (_lock) {
            if (_suppressionDepth == 0) {
                _isDirty = true;
            }
        }
    }

    public bool ConsumeShouldAttribute() {
        lock (_lock) {
            // The first call returns true even if nothing was marked. After that, both flags are
            // cleared, so later calls return false until MarkDirty runs with no scope open.
            bool shouldAttribute = _firstTurnPending || _isDirty;
            _firstTurnPending = false;
            _isDirty = false;
            return shouldAttribute;
        }
    }

    public IDisposable Suppress() {
        lock (_lock) {
            _suppressionDepth += 1;
        }

        return new SuppressionScope(this);
    }

    private void EndSuppression() {
        lock (_lock) {
            // This guard keeps the depth from going below zero.
            if (_suppressionDepth > 0) {
                _suppressionDepth -= 1;
            }
        }
    }

    private sealed class SuppressionScope : IDisposable {
        private ManualChangeTracker? _owner;

        public SuppressionScope(ManualChangeTracker owner) {
            _owner = owner;
        }

        public void Dispose() {
            // The owner is swapped to null atomically, so disposing the same scope twice ends
            // suppression only once.
            ManualChangeTracker? owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndSuppression();
        }
    }
}
