/*
 * Lists Media Foundation capture sources of one kind, cameras or microphones, by filtering the
 * enumeration on the source-type attribute. Each source's friendly name and identifier are read,
 * and sources missing either are left out. Every COM object is released before the list returns.
 */
using Vortice.MediaFoundation;

namespace CaptureStudio.Services.Video;

/// <summary>Ein verfuegbares Eingabegeraet (Kamera oder Mikrofon) mit seiner eindeutigen Geraete-ID und Anzeigenamen.</summary>
public sealed record CaptureDeviceInfo(string Id, string DisplayName);

/// <summary>Enumeriert die verfuegbaren Webkamera-/Mikrofon-Geraete ueber Media Foundations Geraete-Enumeration.</summary>
public static class CaptureDeviceEnumerator
{
    /// <summary>Alle verfuegbaren Webkameras/Videoaufnahme-Geraete.</summary>
    public static IReadOnlyList<CaptureDeviceInfo> ListCameras() => ListDevices(isAudio: false);

    /// <summary>Alle verfuegbaren Mikrofone/Audioaufnahme-Geraete.</summary>
    public static IReadOnlyList<CaptureDeviceInfo> ListMicrophones() => ListDevices(isAudio: true);

    private static IReadOnlyList<CaptureDeviceInfo> ListDevices(bool isAudio)
    {
        var devices = new List<CaptureDeviceInfo>();

        // Disposed last, after all the enumeration objects declared below it have been released.
        using var _ = new MediaFoundationScope();
        using var attributes = MediaFactory.MFCreateAttributes(1);
        attributes.SourceType = isAudio ? CaptureDeviceAttributeKeys.SourceTypeAudcap : CaptureDeviceAttributeKeys.SourceTypeVidcap;

        using var activates = MediaFactory.MFEnumDeviceSources(attributes);
        foreach (var activate in activates)
        {
            // Disposes each activation object even when its device is skipped.
            using var _guard = activate; // den IMFActivate selbst immer freigeben
            using var deviceAttributes = activate.QueryInterface<IMFAttributes>();

            var name = deviceAttributes.FriendlyName;
            // Microphones are identified by their audio endpoint id, cameras by their symbolic
            // link.
            var deviceId = isAudio ? deviceAttributes.AudioEndPointID : deviceAttributes.SymbolicLink;
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(deviceId))
                devices.Add(new CaptureDeviceInfo(deviceId, name));
        }

        return devices;
    }
}
