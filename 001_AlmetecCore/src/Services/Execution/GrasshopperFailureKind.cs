/*
 * Failure categories for Grasshopper operations. None is the zero value, so an unset field reads
 * as None.
 */
using System.Collections.Concurrent;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Models.Events;
using Almetec.Core.Constants;

namespace Almetec.Core.Services.Execution;

public enum GrasshopperFailureKind
{
    None,
    Protocol,
    Unsupported,
    Busy,
    Execution
}
