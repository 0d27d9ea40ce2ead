/*
 * Derives a machine identifier by joining the Windows MachineGuid registry value and the serial
 * number of the volume holding the Windows folder. The joined text is hashed with SHA-256 into a
 * 64-character uppercase hex string. A source that cannot be read contributes an empty string
 * instead of throwing, so the result keeps its format but changes if either source changes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CaptureStudio.Services;

public static class HardwareFingerprint
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    public static string Compute()
    {
        var raw = $"{ReadMachineGuid()}|{ReadSystemDriveVolumeSerial()}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string ReadSystemDriveVolumeSerial()
    {
        try
        {
            // Falls back to C:\ when the Windows folder path yields no root.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            var volumeName = new StringBuilder(261);
            var fileSystemName = new StringBuilder(261);
            if (!GetVolumeInformation(root, volumeName, volumeName.Capacity, out var serial, out _, out _, fileSystemName, fileSystemName.Capacity))
                return "";
            // The serial is rendered as an unsigned decimal number.
            return serial.ToString();
        }
        catch
        {
            return "";
        }
    }
}
