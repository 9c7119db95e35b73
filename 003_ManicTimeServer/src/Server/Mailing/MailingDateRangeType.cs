namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The kind of date range a mail names in its subject.</summary>
public enum MailingDateRangeType
{
    Day,
    Week,
    Month,
    Year
}
