using System.ComponentModel.DataAnnotations;

namespace Oblatix.ManicTime.Server.Helpers;

public static class DtoValidator
{
    /// <summary>Throws ValidationException when the object breaks its data annotations.</summary>
    public static void Validate(object dto) => Validator.ValidateObject(dto, new ValidationContext(dto), validateAllProperties: true);
}
