/*
 * Where an attachment came from; its JSON form comes from AttachmentSourceConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(AttachmentSourceConverter))]
public enum AttachmentSource
{
    Viewport,
    Canvas,
    File
}
