/*
 * Converts between DateOnly, DateTime and the shared Date type; a DateOnly becomes midnight of
 * that day, and a Date converts back through its start time.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public static class DateOnlyExtensions
{
	public static DateTime ToDateTime( this DateOnly date ) => date.ToDateTime( new TimeOnly() );
	public static Date ToDate( this DateOnly date ) => date.ToDateTime( new TimeOnly() ).ToDate();
	public static DateOnly ToDateOnly( this Date date ) => DateOnly.FromDateTime( date.StartDateTime() );
}
