/*
 * Describes one touch contact through plain get/set properties. It holds an id, position and size,
 * plus a TouchState and a touch-or-stylus kind. It also holds a stylus mode, a drawing Brush and
 * Color, and queueing and hover flags. Position is held as doubles, while width and height are
 * ints. Clone returns a new Touch with every property copied. Only id carries [DataMember], so
 * data-contract serialization includes the id alone.
 */
using Telrero.USBLib;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Telrero.USBLib
{
    
    [DataContract]
    public class Touch
    {

        /// <summary>
        /// A new Touch starts as TouchDown, Stylus and Draw, the zero values of their enums.
        /// </summary>
        private TouchState state;
        /// <summary>
        /// Brush is a WPF reference type, so a clone shares the same Brush object; changes to an
        /// unfrozen brush through one Touch show through the other.
        /// </summary>
        private Brush brush;
        /// <summary>
        /// Color is a struct, so each Touch, clone included, holds its own copy.
        /// </summary>
        private Color color;
        private TouchType type;
        private StylusMode mode;

        [DataMember]
        private int id;
        private double x;
        private double y;
        private int width;
        private int height;
        private bool queueing;

        private bool hover;

        public bool Queueing { 
            get
            {
                return queueing;
            } 
            set 
            {
                queueing = value;
            }
        }

        public StylusMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
            }
        }

        public TouchType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public Color Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        public Brush Brush
        {
            get
            {
                return brush;
            }
            set
            {
                brush = value;
            }
        }

        public int Id 
        { 
            get 
            {
                return id;
            } 
            set 
            {
                id = value;
            }
        }

        public double X 
        { 
            get 
            {
                return x;
            } 
            set 
            {
                x = value;
            }
        }

        public double Y 
        { 
            get 
            {
                return y;
            } 
            set 
            {
                y = value;
            }
        }

        public int Width 
        { 
            get 
            {
                return width;
            } 
            set 
            {
                width = value;
            }
        }

        public int Height 
        { 
            get 
            {
                return height;
            } 
            set 
            {
                height = value;
            }
        }

        public TouchState State 
        { 
            get 
            {
                return state;
            } 
            set 
            {
                state = value;
            }
        }

        public bool Hover
        {
            get
            {
                return hover;
            }
            set
            {
                hover = value;
            }
        }

        /// <summary>
        /// Every settable property is assigned here, so a property added to Touch must be added
        /// here too, or clones will carry its default.
        /// </summary>
        public Touch Clone()
        {
            return new Touch
            {
                Id = this.Id,
                X = this.X,
                Y = this.Y,
                Width = this.Width,
                Height = this.Height,
                State = this.State,
                Brush = this.Brush,
                Color = this.Color,
                Mode = this.Mode,
                Type = this.Type,
                Queueing = this.Queueing,
                Hover = this.Hover
            };
        }

    }
}
