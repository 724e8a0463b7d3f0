/*
 * Keeps one rectangular button region in two forms at once: whole-number percentages of an area
 * (X, Y, Width, Height, each 0 to 100) and screen units within a 160 by 160 area (ButtonLeft,
 * ButtonTop, ButtonWidth, ButtonHeight). The mask array is the shared source for the screen-unit
 * getters and holds the top, bottom, left and right edges as fractional percentages. Percentage
 * setters convert to screen units and call the Set helpers with setVb false, while screen-unit
 * setters pass setVb true so the percentages are recomputed by truncation. Both paths raise change
 * notifications for both forms, so bindings on either side refresh.
 */
using System;
using System.ComponentModel;
using MEFedMVVM.ViewModelLocator;
using Cinch;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Markup;

namespace MTDiagnosticTool
{
    /// <summary>
    /// NonShared makes MEF create a separate instance for each import, so each button keeps its own
    /// mask and sizes.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportViewModel("VirtualButtonViewModel")]
    public class VirtualButtonViewModel : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Percentage scale for every conversion: 100 corresponds to the full width or height of
        /// the area.
        /// </summary>
        private const double MAXVALUE = 100;

        #endregion

        #region Data
        private string raw = "";
        private int id = 0xFF;  // default value if Id not specified.

        private uint width = 100;
        private uint height = 100;
        private uint x = 0;
        private uint y = 0;
        private String control0;
        private String control1;

        private double screenLeft = 0;
        private double screenTop = 0;

        /// <summary>
        /// Size in screen units that 100 percent maps to; with 160, one percent is 1.6 units.
        /// </summary>
        private double screenWidth = 160.0;
        private double screenHeight = 160.0;

        /// <summary>
        /// Caches: the getters refresh them from mask, and the Set helpers read buttonWidth and
        /// buttonHeight directly, so those hold the last computed size.
        /// </summary>
        private double buttonLeft = 0;
        private double buttonTop = 0;
        private double buttonWidth = 160.0;
        private double buttonHeight = 160.0;

        /// <summary>
        /// Edges in percent, [0] top, [1] bottom, [2] left, [3] right; it starts out covering the
        /// whole area and keeps fractions that the uint properties drop.
        /// </summary>
        private double[] mask = new double[4] { 0, 100, 0, 100 };

        private static System.ComponentModel.PropertyChangedEventArgs rawChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Raw);
        public String Raw
        {
            get
            {
                return raw;
            }
            set
            {
                raw = value;
                NotifyPropertyChanged(rawChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Id);
        public int Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
                NotifyPropertyChanged(idChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs xChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.X);
        /// <summary>
        /// Values above 100 are ignored, though the notification still fires. If the new left plus
        /// the current width passes 100, width shrinks first: with x 30 and width 100, width
        /// becomes 70 (112 units), then SetLeft(48) fits because 48 + 112 = 160. Moving the left
        /// first would clamp it back to 0 against the old 160-unit width.
        /// </summary>
        public uint X
        {
            get
            {
                return x;
            }

            set
            {
                //Boundary checks
                if (value >= 0 && value <= MAXVALUE)
                    x = value;

                NotifyPropertyChanged(xChangeArgs);
                if (x + width > MAXVALUE)
                {
                    width = (uint)(100 - x);
                    this.SetWidth((width / MAXVALUE) * screenWidth, false);
                }

                this.SetLeft((x / MAXVALUE) * screenWidth, false);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs yChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Y);
        /// <summary>
        /// Vertical counterpart of X: height is shrunk before the top edge moves, for the same
        /// reason.
        /// </summary>
        public uint Y
        {
            get
            {
                return y;
            }

            set
            {
                if (value >= 0 && value <= MAXVALUE)
                    y = value;

                NotifyPropertyChanged(yChangeArgs);

                if (y + height > MAXVALUE)
                {
                    height = (uint)(100 - y);
                    this.SetHeight((height / MAXVALUE) * screenHeight, false);
                }

                this.SetTop((y / MAXVALUE) * screenHeight, false);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs widthChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Width);
        /// <summary>
        /// If the current left plus the new width passes 100, the left edge moves back instead:
        /// with x 30 and width 100, x becomes 0, and SetLeft runs before SetWidth so the right edge
        /// is measured from the new left.
        /// </summary>
        public uint Width
        {
            get
            {
                return width;
            }

            set
            {
                //Boundary checks
                if (value >= 0 && value <= MAXVALUE)
                    width = value;

                NotifyPropertyChanged(widthChangeArgs);
                if (x + width > MAXVALUE)
                {
                    x = (uint)(100 - width);
                    this.SetLeft((x / MAXVALUE) * screenWidth, false);
                }

                this.SetWidth((width / MAXVALUE) * screenWidth, false);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs heightChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Height);
        /// <summary>
        /// Vertical counterpart of Width, moving y back when the bottom would pass 100.
        /// </summary>
        public uint Height
        {
            get
            {
                return height;
            }

            set
            {
                //Boundary checks
                if (value >= 0 && value <= MAXVALUE)
                    height = value;

                NotifyPropertyChanged(heightChangeArgs);
                if (y + height > MAXVALUE)
                {
                    y = (uint)(100 - height);
                    this.SetTop((y / MAXVALUE) * screenHeight, false);
                }

                this.SetHeight((height / MAXVALUE) * screenHeight, false);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs control0ChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Control0);
        public String Control0
        {
            get
            {
                return control0;
            }

            set
            {
                control0 = value;
                NotifyPropertyChanged(control0ChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs control1ChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.Control1);
        public String Control1
        {
            get
            {
                return control1;
            }

            set
            {
                control1 = value;
                NotifyPropertyChanged(control1ChangeArgs);
            }
        }

        private static System.ComponentModel.PropertyChangedEventArgs buttonLeftChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.ButtonLeft);
        public double ButtonLeft
        {
            get
            {
                // Converts the left-edge percentage to screen units, e.g. mask[2] of 30 gives 30 *
                // 160 / 100 = 48 plus screenLeft.
                this.buttonLeft = (mask[2] * screenWidth / MAXVALUE) + screenLeft;
                return this.buttonLeft;
            }
            set
            {
                this.SetLeft(value);                
            }
        }
        /// <summary>
        /// Clamps the left edge into the area, pulls it back so the cached width still fits, then
        /// rewrites both horizontal mask edges, so the box moves without resizing. With setVb the
        /// percentages are truncated: a left of 50 gives x 31 while mask[2] keeps 31.25.
        /// </summary>
        void SetLeft(double value, Boolean setVb = true)
        {
            this.buttonLeft = value;

            if (this.buttonLeft < screenLeft)
                this.buttonLeft = screenLeft;
            if (this.buttonLeft > this.screenWidth)
                this.buttonLeft = this.screenWidth;

            if (this.buttonLeft + this.buttonWidth > this.screenWidth)
                this.buttonLeft = this.screenWidth - this.buttonWidth;

            if (setVb)
            {
                this.x = (uint)(this.buttonLeft / this.screenWidth * MAXVALUE);
                this.width = (uint)(this.buttonWidth / this.screenWidth * MAXVALUE);
            }

            mask[2] = ((this.buttonLeft - screenLeft) / this.screenWidth) * MAXVALUE;
            mask[3] = ((this.buttonLeft + this.buttonWidth - screenLeft) / this.screenWidth) * MAXVALUE;

            NotifyPropertyChanged(buttonLeftChangeArgs);
            NotifyPropertyChanged(buttonWidthChangeArgs);

            NotifyPropertyChanged(xChangeArgs);
            NotifyPropertyChanged(widthChangeArgs);
            
        }

        private static System.ComponentModel.PropertyChangedEventArgs buttonTopChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.ButtonTop);
        public double ButtonTop
        {
            get
            {
                this.buttonTop = (mask[0] * screenHeight / MAXVALUE) + screenTop;
                return this.buttonTop;
            }
            set
            {
                this.SetTop(value);
            }
        }
        /// <summary>
        /// Vertical counterpart of SetLeft, writing mask[0] and mask[1] and, with setVb, y and
        /// height.
        /// </summary>
        void SetTop(double value, Boolean setVb = true)
        {
            this.buttonTop = value;

            if (this.buttonTop < this.screenTop)
                this.buttonTop = this.screenTop;
            if (this.buttonTop > this.screenHeight)
                this.buttonTop = this.screenHeight;

            if (this.buttonTop + this.buttonHeight > this.screenHeight)
                this.buttonTop = this.screenHeight - this.buttonHeight;

            if (setVb)
            {
                this.y = (uint)(this.buttonTop / this.screenHeight * MAXVALUE);
                this.height = (uint)(this.buttonHeight / this.screenHeight * MAXVALUE);
            }

            mask[0] = ((this.buttonTop - screenTop) / this.screenHeight) * MAXVALUE;
            mask[1] = ((this.buttonTop + this.buttonHeight - screenTop) / this.screenHeight) * MAXVALUE;

            NotifyPropertyChanged(buttonTopChangeArgs);
            NotifyPropertyChanged(buttonHeightChangeArgs);

            NotifyPropertyChanged(yChangeArgs);
            NotifyPropertyChanged(heightChangeArgs);
        }

        private static System.ComponentModel.PropertyChangedEventArgs buttonWidthChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.ButtonWidth);
        public double ButtonWidth
        {
            get
            {
                // Width is right edge minus left edge, both taken from mask, so reading it also
                // refreshes the buttonLeft cache through ButtonLeft.
                double mr = (mask[3] * screenWidth / MAXVALUE) + screenLeft;
                this.buttonWidth = mr - this.ButtonLeft;

                return this.buttonWidth;
            }
            set
            {
                this.SetWidth(value);
            }
        }
        /// <summary>
        /// Moves only the right edge (mask[3]); the left comes from mask[2]. A width running past
        /// the area is cut to what remains, e.g. a left of 48 with width 160 becomes 112.
        /// </summary>
        void SetWidth(double value, Boolean setVb = true)
        {
            this.buttonWidth = value;

            if (this.ButtonLeft + this.buttonWidth > this.screenWidth)
                this.buttonWidth = this.screenWidth - this.ButtonLeft;

            double l = this.ButtonLeft;

            if (setVb)
            {
                this.width = (uint)(this.buttonWidth / screenWidth * MAXVALUE);
            }

            mask[3] = ((l + this.buttonWidth - screenLeft) / this.screenWidth) * MAXVALUE;

            NotifyPropertyChanged(buttonWidthChangeArgs);
            NotifyPropertyChanged(widthChangeArgs);
        }

        private static System.ComponentModel.PropertyChangedEventArgs buttonHeightChangeArgs = ObservableHelper.CreateArgs<VirtualButtonViewModel>(x => x.ButtonHeight);
        public double ButtonHeight
        {
            get
            {
                double mb = (mask[1] * screenHeight / MAXVALUE) + screenTop;
                this.buttonHeight = mb - this.ButtonTop;

                return this.buttonHeight;
            }
            set
            {
                this.SetHeight(value);
            }
        }

        /// <summary>
        /// Vertical counterpart of SetWidth, moving only the bottom edge in mask[1].
        /// </summary>
        void SetHeight(double value, Boolean setVb = true)
        {
            this.buttonHeight = value;

            if (this.ButtonTop + this.buttonHeight > this.screenHeight)
                this.buttonHeight = this.screenHeight - this.ButtonTop;

            double t = this.ButtonTop;

            if (setVb)
            {
                this.height = (uint)(this.buttonHeight / screenHeight * MAXVALUE);
            }

            mask[1] = ((t + this.buttonHeight - screenTop) / this.screenHeight) * MAXVALUE;

            NotifyPropertyChanged(buttonHeightChangeArgs);
            NotifyPropertyChanged(heightChangeArgs);

        }
        #endregion

        #region Constructors

        /// <summary>
        /// X is set before Width so Width's overflow check sees the new x; X starts at 0 because
        /// buttonLeft and screenLeft are both 0. With the default sizes the button covers the whole
        /// 160 by 160 area, and a width or height above 100 is ignored by its setter, leaving 100.
        /// </summary>
        [ImportingConstructor]
        public VirtualButtonViewModel(int id, uint width = 100, uint height = 100)
        {
            this.Id = id;

            this.X = (uint)((this.buttonLeft - this.screenLeft) / screenWidth * MAXVALUE);
            this.Width = width;

            this.Y = (uint)((this.buttonTop - this.screenTop) / screenHeight * MAXVALUE);
            this.Height = height;
        }

        #endregion

    }
}
