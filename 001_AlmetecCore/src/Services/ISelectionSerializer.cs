using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public interface ISelectionSerializer
{
    /// <summary>
    /// Serialize the current selection into a SelectionContextPayload.
    /// </summary>
    SelectionContextPayload? SerializeCurrentSelection();
}
