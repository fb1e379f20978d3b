/*
 * Marks log messages with a fixed prefix so that the file logger keeps them in compact mode, and
 * reports whether the process was started with the maintenance command-line switch.
 */
using UnityEngine;
using System;

public static class GaltedorLog
{
    public const string MaintenanceModeArgument = "--tx-maint-6f3c91d8";
    private const string EssentialPrefix = "[GALTEDOR-ESSENTIAL] ";
    private static bool? maintenanceModeEnabled;

    public static bool MaintenanceModeEnabled
    {
        get
        {
            // The command line is read only on first access and cached in the nullable field, so
            // later reads reuse the stored answer.
            if (!maintenanceModeEnabled.HasValue)
            {
                maintenanceModeEnabled = Array.IndexOf(Environment.GetCommandLineArgs(), MaintenanceModeArgument) >= 0;
            }
            return maintenanceModeEnabled.Value;
        }
    }

    public static void Essential(string message)
    {
        Debug.Log(MarkEssential(message));
    }

    public static string MarkEssential(string message)
    {
        return EssentialPrefix + message;
    }

    public static bool TryUnwrapEssential(string message, out string unwrappedMessage)
    {
        // The ordinal prefix check strips the mark when it is present; a null message yields an
        // empty string and false.
        if (message != null && message.StartsWith(EssentialPrefix, StringComparison.Ordinal))
        {
            unwrappedMessage = message.Substring(EssentialPrefix.Length);
            return true;
        }

        unwrappedMessage = message ?? "";
        return false;
    }
}
