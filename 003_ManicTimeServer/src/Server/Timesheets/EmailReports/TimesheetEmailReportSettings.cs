/*
 * Holds one email report definition as an immutable record: an id, a name, the nested timesheet,
 * email and schedule settings, and an update timestamp. Equality, hashing, text output, copying
 * and deconstruction all walk the same six properties in the same order, so adding a property
 * means extending each of them and both constructors together. The nested settings are held by
 * reference, and two instances are equal only when those nested objects also compare equal.
 */
namespace Oblatix.ManicTime.Server.Timesheets.EmailReports {
    public record TimesheetEmailReportSettings : System.IEquatable<TimesheetEmailReportSettings> {
        private readonly string _id;
        private readonly string _name;
        private readonly TimesheetEmailReportTimesheetSettings _timesheet;
        private readonly TimesheetEmailReportEmailSettings _email;
        private readonly ScheduleSettings _schedule;
        private readonly Oblatix.ManicTime.Shared.Time.DateTimeSeconds _updatedUtcTime;
        /// <summary>
        /// Assigns every field directly with no checks, so null strings or null nested settings are
        /// accepted and show up later, for example as nothing after "Name = " in ToString.
        /// </summary>
        public TimesheetEmailReportSettings(string Id, string Name, TimesheetEmailReportTimesheetSettings Timesheet, TimesheetEmailReportEmailSettings Email, ScheduleSettings Schedule, Oblatix.ManicTime.Shared.Time.DateTimeSeconds UpdatedUtcTime) {
            _id = Id;
            _name = Name;
            _timesheet = Timesheet;
            _email = Email;
            _schedule = Schedule;
            _updatedUtcTime = UpdatedUtcTime;
        }
        /// <summary>
        /// Equals requires both sides to report the same type here, so an instance of a type
        /// deriving from this record never equals a plain instance even when all six properties
        /// match.
        /// </summary>
        protected virtual System.Type EqualityContract {
            get {
                return typeof(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportSettings);
            }
        }
        /// <summary>
        /// Init-only: the value can be set by the constructor or an object initializer and is fixed
        /// after that.
        /// </summary>
        public string Id {
            get {
                return _id;
            }
            init {
                this._id = value;
            }
        }
        public string Name {
            get {
                return _name;
            }
            init {
                this._name = value;
            }
        }
        public global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings Timesheet {
            get {
                return _timesheet;
            }
            init {
                this._timesheet = value;
            }
        }
        public global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportEmailSettings Email {
            get {
                return _email;
            }
            init {
                this._email = value;
            }
        }
        public global::Oblatix.ManicTime.Server.Timesheets.EmailReports.ScheduleSettings Schedule {
            get {
                return _schedule;
            }
            init {
                this._schedule = value;
            }
        }
        public global::Oblatix.ManicTime.Shared.Time.DateTimeSeconds UpdatedUtcTime {
            get {
                return _updatedUtcTime;
            }
            init {
                this._updatedUtcTime = value;
            }
        }
        /// <summary>
        /// Produces text such as TimesheetEmailReportSettings { Id = r1, Name = Weekly, Timesheet =
        /// TimesheetEmailReportTimesheetSettings { ... }, ... }; the space before the closing brace
        /// is added only when PrintMembers returns true, which this class's PrintMembers always
        /// does.
        /// </summary>
        public override string ToString() {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("TimesheetEmailReportSettings");
            builder.Append(" { ");
            if (this.PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        /// <summary>
        /// Checks stack depth first, because nested settings are printed through their own ToString
        /// and deep nesting would otherwise recurse until the stack overflows;
        /// EnsureSufficientExecutionStack throws InsufficientExecutionStackException instead.
        /// </summary>
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder) {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(this.Id);
            builder.Append(", Name = ");
            builder.Append(this.Name);
            builder.Append(", Timesheet = ");
            builder.Append(this.Timesheet);
            builder.Append(", Email = ");
            builder.Append(this.Email);
            builder.Append(", Schedule = ");
            builder.Append(this.Schedule);
            builder.Append(", UpdatedUtcTime = ");
            builder.Append(this.UpdatedUtcTime.ToString());
            return true;
        }
        /// <summary>
        /// Folds the type hash and each property hash into one value, multiplying the running total
        /// by -1521134295 before adding the next term, so with type hash t and property hashes a
        /// and b the result is (t * -1521134295 + a) * -1521134295 + b. Null strings or null nested
        /// settings contribute 0, and reordering the terms changes every hash.
        /// </summary>
        public override int GetHashCode() {
            return (((((((((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Id)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Name)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings>.Default.GetHashCode(this.Timesheet)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportEmailSettings>.Default.GetHashCode(this.Email)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.ScheduleSettings>.Default.GetHashCode(this.Schedule)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Shared.Time.DateTimeSeconds>.Default.GetHashCode(this.UpdatedUtcTime);
        }
        /// <summary>
        /// True at once for the same reference, false for null or a different EqualityContract, and
        /// otherwise compares all six properties with default comparers, stopping at the first
        /// mismatch; strings compare ordinally and two nulls count as equal.
        /// </summary>
        public virtual bool Equals(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportSettings? other) {
            return ((object)this == other) || ((other is { } && (this.EqualityContract == other.EqualityContract)) && (global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Id, other.Id) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Name, other.Name) && global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings>.Default.Equals(this.Timesheet, other.Timesheet) && global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportEmailSettings>.Default.Equals(this.Email, other.Email) && global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.ScheduleSettings>.Default.Equals(this.Schedule, other.Schedule) && global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Shared.Time.DateTimeSeconds>.Default.Equals(this.UpdatedUtcTime, other.UpdatedUtcTime)));
        }
        /// <summary>
        /// Copies each field from original as is, so the copy shares the same nested timesheet,
        /// email and schedule objects rather than duplicates of them.
        /// </summary>
        protected TimesheetEmailReportSettings(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportSettings original) {
            this._id = original._id;
            this._name = original._name;
            this._timesheet = original._timesheet;
            this._email = original._email;
            this._schedule = original._schedule;
            this._updatedUtcTime = original._updatedUtcTime;
        }
        /// <summary>
        /// Returns the properties in constructor order, so var (id, name, timesheet, email,
        /// schedule, updated) = settings lines up with the constructor arguments.
        /// </summary>
        public void Deconstruct(out string Id, out string Name, out global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings Timesheet, out global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportEmailSettings Email, out global::Oblatix.ManicTime.Server.Timesheets.EmailReports.ScheduleSettings Schedule, out global::Oblatix.ManicTime.Shared.Time.DateTimeSeconds UpdatedUtcTime) {
            Id = this.Id;
            Name = this.Name;
            Timesheet = this.Timesheet;
            Email = this.Email;
            Schedule = this.Schedule;
            UpdatedUtcTime = this.UpdatedUtcTime;
        }
    }
}
