/*
 * Describes how the timesheet inside an email report is built, as an immutable record of eight
 * values: data sources, a date range type, grouping and total keys, a notes flag, rounding
 * settings, a filter string and a billable-only flag. Equality, hashing, text output, copying and
 * deconstruction each handle the eight values in one fixed order. The data sources array is
 * compared, hashed and copied by reference, so equality between two instances depends on sharing
 * the same array object, not on matching contents.
 */
namespace Oblatix.ManicTime.Server.Timesheets.EmailReports {
    public record TimesheetEmailReportTimesheetSettings : System.IEquatable<TimesheetEmailReportTimesheetSettings> {
        private readonly TimesheetDataSource[] _dataSources;
        private readonly string _dateRangeType;
        private readonly string _groupBy;
        private readonly string _totalBy;
        private readonly bool _includeNotes;
        private readonly TimesheetRoundingSettings _rounding;
        private readonly string _filter;
        private readonly bool _onlyBillable;
        /// <summary>
        /// Stores the arguments unchecked and keeps the array exactly as passed, so a caller that
        /// later replaces its elements changes what DataSources returns, though not the hash, which
        /// uses the array's identity.
        /// </summary>
        public TimesheetEmailReportTimesheetSettings(TimesheetDataSource[] DataSources, string DateRangeType, string GroupBy, string TotalBy, bool IncludeNotes, TimesheetRoundingSettings Rounding, string Filter, bool OnlyBillable) {
            _dataSources = DataSources;
            _dateRangeType = DateRangeType;
            _groupBy = GroupBy;
            _totalBy = TotalBy;
            _includeNotes = IncludeNotes;
            _rounding = Rounding;
            _filter = Filter;
            _onlyBillable = OnlyBillable;
        }
        /// <summary>
        /// Equals requires both sides to report this same type, so a derived instance never equals
        /// a plain one even with identical values.
        /// </summary>
        protected virtual System.Type EqualityContract {
            get {
                return typeof(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings);
            }
        }
        /// <summary>
        /// Init-only fixes the reference only: elements of the returned array can still be replaced
        /// by anyone holding it.
        /// </summary>
        public global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetDataSource[] DataSources {
            get {
                return _dataSources;
            }
            init {
                this._dataSources = value;
            }
        }
        /// <summary>
        /// Free text with no check against a set of allowed values; GroupBy, TotalBy and Filter
        /// below are likewise unchecked strings.
        /// </summary>
        public string DateRangeType {
            get {
                return _dateRangeType;
            }
            init {
                this._dateRangeType = value;
            }
        }
        public string GroupBy {
            get {
                return _groupBy;
            }
            init {
                this._groupBy = value;
            }
        }
        public string TotalBy {
            get {
                return _totalBy;
            }
            init {
                this._totalBy = value;
            }
        }
        public bool IncludeNotes {
            get {
                return _includeNotes;
            }
            init {
                this._includeNotes = value;
            }
        }
        public global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetRoundingSettings Rounding {
            get {
                return _rounding;
            }
            init {
                this._rounding = value;
            }
        }
        public string Filter {
            get {
                return _filter;
            }
            init {
                this._filter = value;
            }
        }
        public bool OnlyBillable {
            get {
                return _onlyBillable;
            }
            init {
                this._onlyBillable = value;
            }
        }
        /// <summary>
        /// Wraps PrintMembers output as TimesheetEmailReportTimesheetSettings { DataSources = ...,
        /// OnlyBillable = False }, with a space before the closing brace because PrintMembers
        /// returns true.
        /// </summary>
        public override string ToString() {
            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            builder.Append("TimesheetEmailReportTimesheetSettings");
            builder.Append(" { ");
            if (this.PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        /// <summary>
        /// Appends each member as Name = value after the stack-depth check. DataSources is appended
        /// as an object, so it prints the array type name,
        /// Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetDataSource[], rather than its
        /// items; Rounding prints through its own ToString and the two flags print as True or
        /// False.
        /// </summary>
        protected virtual bool PrintMembers(global::System.Text.StringBuilder builder) {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("DataSources = ");
            builder.Append(this.DataSources);
            builder.Append(", DateRangeType = ");
            builder.Append(this.DateRangeType);
            builder.Append(", GroupBy = ");
            builder.Append(this.GroupBy);
            builder.Append(", TotalBy = ");
            builder.Append(this.TotalBy);
            builder.Append(", IncludeNotes = ");
            builder.Append(this.IncludeNotes.ToString());
            builder.Append(", Rounding = ");
            builder.Append(this.Rounding);
            builder.Append(", Filter = ");
            builder.Append(this.Filter);
            builder.Append(", OnlyBillable = ");
            builder.Append(this.OnlyBillable.ToString());
            return true;
        }
        /// <summary>
        /// Combines the type hash and eight member hashes by multiplying the running total by
        /// -1521134295 and adding the next term. The array term is its reference hash, so two
        /// instances built from equal but separate arrays normally hash differently; bool terms
        /// hash as 1 for true and 0 for false, so a final OnlyBillable of true adds exactly 1 to
        /// the last product.
        /// </summary>
        public override int GetHashCode() {
            return (((((((((((((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetDataSource[]>.Default.GetHashCode(this.DataSources)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.DateRangeType)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.GroupBy)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.TotalBy)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.IncludeNotes)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetRoundingSettings>.Default.GetHashCode(this.Rounding)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Filter)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.OnlyBillable);
        }
        /// <summary>
        /// Checks reference identity, then null and matching EqualityContract, then the eight
        /// members in declaration order. DataSources uses reference equality, so two instances each
        /// given its own new TimesheetDataSource[0] are unequal, while Rounding defers to its own
        /// Equals and strings compare ordinally.
        /// </summary>
        public virtual bool Equals(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings? other) {
            return ((object)this == other) || ((other is { } && (this.EqualityContract == other.EqualityContract)) && (global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetDataSource[]>.Default.Equals(this.DataSources, other.DataSources) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.DateRangeType, other.DateRangeType) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.GroupBy, other.GroupBy) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.TotalBy, other.TotalBy) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.IncludeNotes, other.IncludeNotes) && global::System.Collections.Generic.EqualityComparer<global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetRoundingSettings>.Default.Equals(this.Rounding, other.Rounding) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Filter, other.Filter) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.OnlyBillable, other.OnlyBillable)));
        }
        /// <summary>
        /// Copies field references, so the copy shares the same DataSources array and Rounding
        /// object; replacing an element of the array through either instance is visible through
        /// both.
        /// </summary>
        protected TimesheetEmailReportTimesheetSettings(global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetEmailReportTimesheetSettings original) {
            this._dataSources = original._dataSources;
            this._dateRangeType = original._dateRangeType;
            this._groupBy = original._groupBy;
            this._totalBy = original._totalBy;
            this._includeNotes = original._includeNotes;
            this._rounding = original._rounding;
            this._filter = original._filter;
            this._onlyBillable = original._onlyBillable;
        }
        /// <summary>
        /// Returns the members in constructor order, so positional deconstruction lines up with the
        /// constructor's eight parameters.
        /// </summary>
        public void Deconstruct(out global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetDataSource[] DataSources, out string DateRangeType, out string GroupBy, out string TotalBy, out bool IncludeNotes, out global::Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetRoundingSettings Rounding, out string Filter, out bool OnlyBillable) {
            DataSources = this.DataSources;
            DateRangeType = this.DateRangeType;
            GroupBy = this.GroupBy;
            TotalBy = this.TotalBy;
            IncludeNotes = this.IncludeNotes;
            Rounding = this.Rounding;
            Filter = this.Filter;
            OnlyBillable = this.OnlyBillable;
        }
    }
}
