/*
 * Checks a whole NewInstanceVM rather than one field. The admin password must be at least seven
 * characters long and must equal its confirmation. The length check runs first, so a short
 * password reports length even when the two entries also differ.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Installer.ViewModels;

namespace Installer
{
    public class InstancePasswordValidationRule: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Any other bound value, null included, fails here before either password check runs.
            if (!(value is NewInstanceVM newInstance))
                return new ValidationResult(false, "Invalid data type");

            if(!Regex.IsMatch(newInstance.AdminPassword, ".{7,}", RegexOptions.IgnoreCase))
                return new ValidationResult(false, "Password must be at least 7 characters.");

            if (newInstance.AdminPassword != newInstance.ConfirmAdminPassword)
                return new ValidationResult(false, "Confirmation password does not match.");

            return new ValidationResult(true, null);
        }
    }
}
