/*
 * Names the settings profiles and gives each one its display text.
 */
using System.Security;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Cinch;

namespace MTDiagnosticTool
{   
    /// <summary>
    /// Values start at 1, so the default value 0 of a SettingsProfile field is none of the members,
    /// and GetDescription returns "Not Set" for it.
    /// </summary>
    public enum SettingsProfile
    {
        Default = 1,
        WhiteBoard = 2,
        DigitalSignage = 3,
    }

    public static class SettingsProfileExtensions
    {
        public static string GetDescription(this SettingsProfile id)
        {
            switch (id)
            {
                case SettingsProfile.Default:
                    return "Default";
                case SettingsProfile.WhiteBoard:
                    return "WhiteBoard";
                case SettingsProfile.DigitalSignage:
                    return "DigitalSignage";
                default:
                    return "Not Set";
            }
        }
    }
}
