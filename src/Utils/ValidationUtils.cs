/*
 * Accepts ports 1024 through 65535. Null or any value outside that range gives a PortInvalidError
 * result, and valid ports return ValidationResult.Success.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalleZo.LocalApp.Utils;


public class ValidationUtils
{
    public static ValidationResult? ValidatePort(int? port)
    {
        if (port is null or < 1024 or > 65535)
        {
            return new ValidationResult(LocalAppStr.PortInvalidError);
        }
        
        return ValidationResult.Success;
    }
}
