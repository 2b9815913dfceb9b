/*
 * Marks a text recognizer that runs in the cloud, so the fallback chain can skip it when the
 * machine is offline and the licence prefers the device.
 */
using LorvoLix.Core.Abstractions;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>A text recognizer that needs the network: the hosted OCR through the proxy.</summary>
public interface ICloudTextRecognizer : ITextRecognizer
{
}
