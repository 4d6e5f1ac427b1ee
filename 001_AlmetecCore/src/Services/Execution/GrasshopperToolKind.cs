/*
 * Nine Grasshopper operations, listed in the same order as the strings in
 * ExecutionConstants.GrasshopperWireOps.
 */
using System.Text.Json;
using Almetec.Core.Constants;

namespace Almetec.Core.Services.Execution;

public enum GrasshopperToolKind
{
    SearchComponents,
    CreateDefinition,
    ReadCanvas,
    EditDefinition,
    OpenDocument,
    SaveDocument,
    NewDocument,
    ShowEditor,
    HideEditor
}
