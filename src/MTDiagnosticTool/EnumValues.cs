/*
 * Markup extension that gives XAML the array of every value of the enum type passed in; a non-enum
 * type makes Enum.GetValues throw when the value is provided.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace MTDiagnosticTool
{
    public sealed class EnumValues : MarkupExtension
    {
        readonly private Type _enumType;

        public EnumValues(Type enumType)
        {
            _enumType = enumType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Enum.GetValues(_enumType);
        }
    }
}
