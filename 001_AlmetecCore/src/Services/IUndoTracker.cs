/*
 * Records the created, modified and deleted ids for each turn, and raises UndoDetected with a set
 * of Guids; it is disposable.
 */
using System;
using System.Collections.Generic;

namespace Almetec.Core.Services;

public interface IUndoTracker : IDisposable
{
    event Action<HashSet<Guid>>? UndoDetected;

    void RecordStep(Guid turnId, Guid conversationId, List<string> createdIds, List<string>? modifiedIds = null, List<string>? deletedIds = null);
}
