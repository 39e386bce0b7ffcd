using System.Text.Json.Serialization;
using ZalnoLor.Models;

namespace ZalnoLor.Serialization;

[JsonSerializable(typeof(ErrorResponse))]
[JsonSerializable(typeof(DocumentMetadata))]
[JsonSerializable(typeof(WorkbookMetadata))]
[JsonSerializable(typeof(PresentationMetadata))]
public partial class AppJsonContext : JsonSerializerContext
{
}
