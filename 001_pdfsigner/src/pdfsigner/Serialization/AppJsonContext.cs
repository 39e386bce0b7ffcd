using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PdfSigner.Serialization
{
    // AOT-compatible JSON serialization context
    // Add all types that need to be serialized/deserialized
    [JsonSerializable(typeof(PdfSigner.Models.CertificateData))]
    [JsonSerializable(typeof(List<PdfSigner.Models.CertificateData>))]
    [JsonSerializable(typeof(object))]
    [JsonSerializable(typeof(PdfSigner.Models.ErrorResponse))]
    [JsonSerializable(typeof(PdfSigner.Models.SignFilesData))]
    [JsonSerializable(typeof(PdfSigner.Models.FileData))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(PdfSigner.Models.MultiSignFileResponse))]
    [JsonSerializable(typeof(List<PdfSigner.Models.MultiSignFileResponse>))]
    [JsonSerializable(typeof(List<List<PdfSigner.Models.CertificateData>>))]
    [JsonSerializable(typeof(PdfSigner.Models.PdfDetailsResponse))]
    [JsonSerializable(typeof(PdfSigner.Models.SignatureInfo))]
    [JsonSerializable(typeof(List<PdfSigner.Models.SignatureInfo>))]
    [JsonSerializable(typeof(PdfSigner.Models.TimestampInfo))]
    [JsonSerializable(typeof(List<PdfSigner.Models.TimestampInfo>))]
    [JsonSerializable(typeof(PdfSigner.Models.ImageGenerationResponse))]
    [JsonSerializable(typeof(PdfSigner.Models.ReTimestampResult))]
    [JsonSerializable(typeof(List<PdfSigner.Models.ReTimestampResult>))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
