using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ScreenshotTool.Services;

/// <summary>
/// One piece of protected state kept the way ScrollQuota and EditableShots keep theirs: a
/// DPAPI-protected (per-user) blob written to a file, to HKCU and to a durable copy. The caller
/// decides which copy wins. A sandboxed run (tests, the first-run preview) never touches the
/// registry, so it stays apart from the real state.
/// </summary>
internal sealed class ProtectedState
{
    private const string RegPath = @"Software\ScreenSlinger";
    private readonly string _name;

    public ProtectedState(string name) => _name = name;

    private string FilePath => Path.Combine(AppPaths.Roaming, "ScreenshotTool", _name + ".dat");
    private string DurablePath => DurableCopy.PathFor(_name + ".dat");

    /// <summary>The readable copies; <paramref name="unreadable"/> is true when a copy exists
    /// that cannot be read (damaged, or protected for another user or PC).</summary>
    public List<byte[]> ReadAll(out bool unreadable)
    {
        bool failed = false;
        var found = new List<byte[]>();
        void Take(Func<byte[]?> read, string where)
        {
            try
            {
                if (read() is { } blob) found.Add(Unprotect(blob));
            }
            catch (Exception ex)
            {
                failed = true;
                ErrorLog.LogMessage($"[license] {_name}: the {where} copy is unreadable ({ex.GetType().Name})");
            }
        }
        Take(() => File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null, "file");
        if (!AppPaths.IsSandboxed)
            Take(() =>
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                return key?.GetValue(_name) as byte[];
            }, "registry");
        Take(() => File.Exists(DurablePath) ? File.ReadAllBytes(DurablePath) : null, "durable");
        unreadable = failed;
        return found;
    }

    /// <summary>Writes every copy. Throws when neither the file nor the registry copy could be written.</summary>
    public void WriteAll(byte[] plain)
    {
        var blob = Protect(plain);
        Exception? fileError = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, blob);
        }
        catch (Exception ex)
        {
            fileError = ex;
            ErrorLog.LogException(ex, "ProtectedState.WriteFile." + _name);
        }
        bool regWritten = false;
        if (!AppPaths.IsSandboxed)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                key?.SetValue(_name, blob, RegistryValueKind.Binary);
                regWritten = key != null;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ProtectedState.WriteReg." + _name); }
        }
        DurableCopy.Write(DurablePath, blob);
        if (fileError != null && !regWritten) throw fileError;
    }

    // DPAPI sits in its own methods: where it is missing (a test host off Windows) the failure
    // stays an exception the callers catch.
    private static byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
    private static byte[] Unprotect(byte[] blob) => ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
}
