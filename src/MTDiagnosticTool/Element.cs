/*
 * Holds the state of one grip drag: the element being dragged, its name, the last pointer position
 * and whether a drag is in progress.
 */
using System.Windows;

namespace MTDiagnosticTool
{
    public class Element
    {
        private bool isDragging;
        private IInputElement inputElement;
        private double x;
        private double y;
        private string name = "";
       
        public Element()
        {

        }

        /// <summary>
        /// Assigning an element also resets IsDragging, so a new press never inherits an earlier
        /// drag.
        /// </summary>
        public IInputElement InputElement
        {
            get
            {
                return this.inputElement;
            }
            set
            {
                this.inputElement = value;
                this.isDragging = false;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }
        
        /// <summary>
        /// Last pointer position, in whatever coordinates the caller used when setting it.
        /// </summary>
        public double X
        {
            get
            {
                return this.x;
            }
            set
            {
                this.x = value;
            }
        }

        public double Y
        {
            get
            {
                return this.y;
            }
            set
            {
                this.y = value;
            }
        }

        public bool IsDragging
        {
            get
            {
                return this.isDragging;
            }
            set
            {
                this.isDragging = value;
            }
        }
    }
}
