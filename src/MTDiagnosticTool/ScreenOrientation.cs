/*
 * Gives each screen orientation a display text, and pairs an orientation with an icon string so
 * both can be shown together, for example in a list.
 */
using System.Security;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.ComponentModel;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    public static class ScreenOrientationExtensions
    {
        /// <summary>
        /// Any value outside the four named cases, including a number cast to the enum, reads as
        /// "Not Set".
        /// </summary>
        public static string GetDescription(this ScreenOrientation id)
        {
            switch (id)
            {
                case ScreenOrientation.Landscape:
                    return "Landscape";
                case ScreenOrientation.LandscapeFlipped:
                    return "Landscape Flipped";
                case ScreenOrientation.Portrait:
                    return "Portrait";
                case ScreenOrientation.PortraitFlipped:
                    return "Portrait Flipped";
                default:
                    return "Not Set";
            }
        }
    }

    public class ScreenRotationMode
    {
        ScreenOrientation mode;
        string src;

        public ScreenRotationMode(ScreenOrientation orientation, string icon) 
        {
            this.mode = orientation;
            this.src = icon;
        }

        public string Icon
        {
            get
            {
                return this.src;
            }
            set
            {
                this.src = value;
            }
        }

        public ScreenOrientation Orientation
        {
            get
            {
                return this.mode;
            }
            set { this.mode = value; }
        }

        /// <summary>
        /// Read-only and recomputed from the current Orientation on each get, so it follows
        /// Orientation changes; no change notification is raised for it.
        /// </summary>
        public string Description
        {
            get
            {
                return this.mode.GetDescription();
            }
        }
    }
}
