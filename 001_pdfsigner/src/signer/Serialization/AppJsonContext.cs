using System.Collections.Generic;
using System.Text.Json.Serialization;
using PdfSigner.Models;

namespace PdfSigner.Serialization;

[JsonSerializable(typeof(CertificateData))]
[JsonSerializable(typeof(List<CertificateData>))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(ErrorResponse))]
[JsonSerializable(typeof(SignFilesData))]
[JsonSerializable(typeof(FileData))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(MultiSignFileResponse))]
[JsonSerializable(typeof(List<MultiSignFileResponse>))]
[JsonSerializable(typeof(List<List<CertificateData>>))]
[JsonSerializable(typeof(PdfDetailsResponse))]
[JsonSerializable(typeof(SignatureInfo))]
[JsonSerializable(typeof(List<SignatureInfo>))]
[JsonSerializable(typeof(TimestampInfo))]
[JsonSerializable(typeof(List<TimestampInfo>))]
[JsonSerializable(typeof(ImageGenerationResponse))]
[JsonSerializable(typeof(ReTimestampResult))]
[JsonSerializable(typeof(List<ReTimestampResult>))]
public partial class AppJsonContext : JsonSerializerContext;
