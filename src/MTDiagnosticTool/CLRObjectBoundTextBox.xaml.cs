/*
 * Wraps a label and one text box in a user control and binds the box's Text two-way, with
 * validation, to a named property of the control's DataContext. Setting TextBoxTypeToUse builds
 * the box as plain, numeric-only, letters-only or masked, and adds it to dpMain. The binding is
 * built only when DataContext changes, and it reads BoundPropertyName and the chosen update
 * trigger at that moment. So the type, the property name and the trigger must be set before the
 * DataContext is assigned or changed.
 */
namespace MTDiagnosticTool
{
    #region namespaces

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    #endregion namespaces

    public partial class CLRObjectBoundTextBox : UserControl
    {
        #region data

        /// <summary>
        /// Property path on the DataContext that the box's Text is bound to; it is read only when a
        /// binding is built.
        /// </summary>
        private string boundPropertyName;
        private string labelToDisplay;
        private TextBoxTypes textBoxTypeToUse;
        private TextBox txtBoxInUse;
        private Style textBoxInErrorStyle;
        /// <summary>
        /// Used for the next binding built; PropertyChanged pushes each edit to the source unless
        /// UpdateDataSourceTrigger chooses LostFocus.
        /// </summary>
        private UpdateSourceTrigger updateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        /// <summary>
        /// Default mask handed to a MaskedTextBox when the Masked type is chosen; an empty mask
        /// leaves the box's own mask untouched.
        /// </summary>
        private string mask = "(999)";
                
        #endregion data
 
        #region Ctor

        public CLRObjectBoundTextBox()
        {
            InitializeComponent();
            // TryFindResource returns null when no textBoxInError resource exists, and the as-cast
            // also yields null for a non-Style, so created boxes then simply get no style.
            textBoxInErrorStyle = Application.Current.TryFindResource("textBoxInError") as Style;

            // Binding is rebuilt on every DataContext change; without this handler the inner box
            // would never be bound.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(CLRObjectBoundTextBox_DataContextChanged);
        }

        #endregion Ctor
        
        #region Private Methods

        /// <summary>
        /// Rebinds the current inner box to the new DataContext. It does nothing if
        /// TextBoxTypeToUse has not yet created a box, so a DataContext set before the type leaves
        /// the box unbound until the next change.
        /// </summary>
        private void CLRObjectBoundTextBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //wire up databinding to databind to CLR objects
            if (txtBoxInUse != null)
            {
                //clear the binding for the textbox
                var bindingExpression = txtBoxInUse.GetBindingExpression(TextBox.TextProperty);
                // Clears any validation error left by the old binding before that binding is
                // removed, so it does not stay on the box.
                if (bindingExpression != null)
                    Validation.ClearInvalid(txtBoxInUse.GetBindingExpression(TextBox.TextProperty));
                BindingOperations.ClearAllBindings(txtBoxInUse);

                // Source is set explicitly to the DataContext object; ValidatesOnDataErrors
                // surfaces IDataErrorInfo errors and ValidatesOnExceptions turns exceptions thrown
                // by the source setter into validation errors.
                var binding = new Binding
                {
                    Source = this.DataContext,
                    Path = new PropertyPath(BoundPropertyName),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = updateSourceTrigger,
                    ValidatesOnDataErrors = true,
                    ValidatesOnExceptions = true
                };

                txtBoxInUse.SetBinding(TextBox.TextProperty, binding);
            }
        }
        
        #endregion Private Methods

        #region Public Properties
        
        /// <summary>
        /// Only affects the binding built on the next DataContext change.
        /// </summary>
        public String BoundPropertyName
        {
            private get { return boundPropertyName; }
            set
            {
                boundPropertyName = value;
            }
        }

        public string Mask
        {
            private get { return mask; }
            // Applies at once if a masked box already exists; otherwise the value is stored and
            // used when the Masked type is created.
            set
            {
                mask = value; 

                if (txtBoxInUse is MaskedTextBox)
                    (txtBoxInUse as MaskedTextBox).Mask = mask;
            }
        }

        public TextBoxTypes TextBoxTypeToUse
        {
            private get { return textBoxTypeToUse; }
            // Each set creates a new box of the chosen kind, sizes it automatically through NaN
            // width and height, applies the error style and adds it to dpMain. The new box stays
            // unbound until DataContext next changes. Values outside the enum fall back to a plain
            // TextBox.
            set
            {
                textBoxTypeToUse = value;
                switch (textBoxTypeToUse)
                {
                    case TextBoxTypes.Standard:
                        txtBoxInUse = new TextBox();
                        txtBoxInUse.Width = Double.NaN;
                        txtBoxInUse.Height = Double.NaN;
                        txtBoxInUse.Style = textBoxInErrorStyle;
                        dpMain.Children.Add(txtBoxInUse);
                        break;
                    case TextBoxTypes.NumericOnly:
                        txtBoxInUse = new NumericOnlyTextBox();
                        txtBoxInUse.Width = Double.NaN;
                        txtBoxInUse.Height = Double.NaN;
                        txtBoxInUse.Style = textBoxInErrorStyle;
                        dpMain.Children.Add(txtBoxInUse);
                        break;
                     case TextBoxTypes.LettersOnly:
                        txtBoxInUse = new LettersOnlyTextBox();
                        txtBoxInUse.Width = Double.NaN;
                        txtBoxInUse.Height = Double.NaN;
                        txtBoxInUse.Style = textBoxInErrorStyle;
                        dpMain.Children.Add(txtBoxInUse);
                        break;
                    case TextBoxTypes.Masked:
                        txtBoxInUse = new MaskedTextBox();
                        if (Mask != string.Empty)
                        {
                            (txtBoxInUse as MaskedTextBox).Mask = Mask;
                        }
                        txtBoxInUse.Width = Double.NaN;
                        txtBoxInUse.Height = Double.NaN;
                        txtBoxInUse.Style = textBoxInErrorStyle;
                        dpMain.Children.Add(txtBoxInUse);
                        break;
                    default:
                        txtBoxInUse = new TextBox();
                        txtBoxInUse.Width = Double.NaN;
                        txtBoxInUse.Height = Double.NaN;
                        txtBoxInUse.Style = textBoxInErrorStyle;
                        dpMain.Children.Add(txtBoxInUse);
                        break;
                }
            }
        }

        /// <summary>
        /// Maps UpdateTrigger values to WPF's UpdateSourceTrigger; anything other than LostFocus
        /// means PropertyChanged, and the choice takes effect only on the next rebinding.
        /// </summary>
        public UpdateTrigger UpdateDataSourceTrigger
        {
            set
            {
                switch (value)
                {
                    case UpdateTrigger.PropertyChanged:
                        updateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        break;
                    case UpdateTrigger.LostFocus:
                        updateSourceTrigger = UpdateSourceTrigger.LostFocus;
                        break;
                    default:
                        updateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        break;
                }
            }
        }

        /// <summary>
        /// The text is shown as the content of lbl.
        /// </summary>
        public string LabelToDisplay
        {
            private get { return labelToDisplay; }
            set {
                labelToDisplay = value ;
                lbl.Content = labelToDisplay;
            }
        }

        /// <summary>
        /// Sets the DockPanel.Dock attached property on lbl, placing the label within its DockPanel
        /// parent; unrecognised values dock it left.
        /// </summary>
        public Dock LabelDock
        {
            set
            {
                switch (value)
                {
                    case Dock.Left:
                        lbl.SetValue(DockPanel.DockProperty, Dock.Left);
                        break;
                    case Dock.Top:
                        lbl.SetValue(DockPanel.DockProperty, Dock.Top);
                        break;
                    case Dock.Right:
                        lbl.SetValue(DockPanel.DockProperty, Dock.Right);
                        break;
                    case Dock.Bottom:
                        lbl.SetValue(DockPanel.DockProperty, Dock.Bottom);
                        break;
                    default:
                        lbl.SetValue(DockPanel.DockProperty, Dock.Left);
                        break;
                }               
            }
        }

        #endregion Public Properties
    }
}
