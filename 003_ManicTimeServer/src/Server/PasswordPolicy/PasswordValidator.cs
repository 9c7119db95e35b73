using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.PasswordPolicy;

/// <summary>
/// The password policy: at least passwordPolicy.minLength characters from at least
/// passwordPolicy.minCharacterGroups of lower case, upper case, digits and other characters, and not one of the
/// user's own inputs (the user name).
/// </summary>
public class PasswordValidator
{
    private readonly GlobalAppSettings _appSettings;

    public PasswordValidator(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public PasswordValidationResult Validate(string password, params string[] userInputs)
    {
        var snapshot = _appSettings.GetSnapshot();
        var minLength = snapshot.Get<int?>("passwordPolicy.minLength") ?? 8;
        var minCharacterGroups = snapshot.Get<int?>("passwordPolicy.minCharacterGroups") ?? 2;
        password ??= "";

        if (password.Length < minLength)
            return new PasswordValidationResult(false, $"The password must have at least {minLength} characters.");

        var groups = new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(password.Any);
        if (groups < minCharacterGroups)
            return new PasswordValidationResult(false, $"The password must have characters of at least {minCharacterGroups} kinds: lower case, upper case, digits, symbols.");

        if (userInputs.Any(i => !string.IsNullOrEmpty(i) && string.Equals(i, password, StringComparison.OrdinalIgnoreCase)))
            return new PasswordValidationResult(false, "The password must not be the user name.");

        return new PasswordValidationResult(true, null);
    }
}
