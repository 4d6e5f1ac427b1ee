/*
 * Results of handing guidance to a background task: queued, needs a resume, completing, not found
 * or not resumable.
 */
using System.Collections.Concurrent;
using Almetec.Core.Constants;
using Almetec.Core.Models;
using Almetec.Core.Models.Events;

namespace Almetec.Core.Services.Execution;

public enum BackgroundTaskGuidanceDisposition
{
    Enqueued,
    ResumeRequired,
    Completing,
    NotFound,
    NotResumable
}
