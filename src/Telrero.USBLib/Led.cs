/*
 * Holds one LED's id, int reading, visibility flags, optional max and min, and a visibility status
 * with description text, all behind plain get/set properties. The constructor sets Max and Min to
 * null, which overrides their field initializers of 0. Status defaults to Neutral and
 * StatusDescription starts as "OK". Clone copies every field except StatusDescription, which in
 * the copy reads "OK" again.
 */
namespace Telrero.USBLib
{

    public class Led
    {       

        private bool visibility;
        private int id;
        private int value;
        private bool groupVisibility;
        /// <summary>
        /// The initial 0 never survives construction, because the only constructor assigns null; a
        /// new Led reports null until Max or Min is set.
        /// </summary>
        private int? max = 0;
        private int? min = 0;
        private LEDVisibilityStatus status = LEDVisibilityStatus.Neutral;
        private string statusDescription = "OK";
        
        public Led(int _id, int _value, bool _visibility, LEDVisibilityStatus _status = LEDVisibilityStatus.Neutral)
        {

            id = _id;

            value = _value;
            
            visibility = _visibility;

            max = null;
            min = null;

            status = _status;
        }

        public string StatusDescription 
        {
            get
            {
                return statusDescription;
            }
            set
            {
                statusDescription = value;
            }
        }

        public LEDVisibilityStatus Status 
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        public bool Visibility 
        {
            get
            {
                return visibility;
            }
            set
            {
                visibility = value;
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

        public int Value 
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        public int? Max 
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
            }
        }

        public int? Min 
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }
        
        public bool GroupVisibility 
        {
            get
            {
                return groupVisibility;
            }
            set
            {
                groupVisibility = value;
            }
        }

        /// <summary>
        /// Builds a separate Led with the same values. Every copied member is a value type or
        /// nullable int, so later changes to the clone do not reach this instance. Setting status
        /// in the initializer repeats the constructor argument.
        /// </summary>
        public Led Clone()
        {
            return new Led(this.id, this.value, this.visibility, this.status)
                        {
                           GroupVisibility = this.GroupVisibility,
                           Max = this.Max,
                           Min = this.Min,
                           status = this.status
            };
        }
    }
}
