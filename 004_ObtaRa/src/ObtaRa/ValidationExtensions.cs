using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaRa
{
    public static class ValidationExtensions
    {
        /// <summary>
        /// True when neither the element nor anything below it in the logical tree has a validation
        /// error.
        /// </summary>
        public static bool IsValid(this DependencyObject element)
        {
            return !Validation.GetHasError(element) &&
                LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().All(IsValid);
        }
    }
}
