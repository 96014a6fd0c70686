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
            if (!(value is NewInstanceVM vars))
                return new ValidationResult(false, "Invalid data type");

            Regex regex = new Regex(".{7,}", RegexOptions.IgnoreCase);
            if(!regex.Match(vars.AdminPassword).Success)
                return new ValidationResult(false, "Password must be at least 7 characters.");

            if (vars.AdminPassword != vars.ConfirmAdminPassword)
                return new ValidationResult(false, "Confirmation password does not match.");

            return new ValidationResult(true, null);
        }
    }
}
