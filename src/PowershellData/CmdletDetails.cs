/*
 * Builds PowerShell command lines for a cmdlet in three forms: the bare name, the name with one
 * named parameter, or that parameter followed by a start and an end date parameter. Every value is
 * single-quoted with inner quotes doubled, so it reaches the cmdlet as one literal string.
 */
using System;
using System.Collections.Generic;

namespace PowershellData
{
    /// <summary>
    /// A cmdlet with the columns taken from its output, and the parameter names that each run
    /// fills: one parameter from a template row's key, or Identity with a date range.
    /// </summary>
    public class CmdletDetails
    {
        public String command;
        public List<String> columns;
        public String parameterName;
        public String templateKey;
        public String startDateName;
        public String endDateName;

        public CmdletDetails(String command, List<String> columns)
        {
            this.command = command;
            this.columns = columns;
        }

        public CmdletDetails(String command, List<String> columns, String parameterName, String templateKey)
            : this(command, columns)
        {
            this.parameterName = parameterName;
            this.templateKey = templateKey;
        }

        /// <summary>
        /// This form leaves templateKey null, and the four-argument form leaves the date names
        /// null. Each instance therefore suits only its own GetConstructedCommand overload.
        /// </summary>
        public CmdletDetails(String command, List<String> columns, String parameterName, String startDateName, String endDateName)
            : this(command, columns)
        {
            this.parameterName = parameterName;
            this.startDateName = startDateName;
            this.endDateName = endDateName;
        }

        public String GetConstructedCommand()
        {
            return command;
        }

        public String GetConstructedCommand(String value)
        {
            return command + " -" + parameterName + " " + Quote(value);
        }

        public String GetConstructedCommand(String identity, String startDate, String endDate)
        {
            // Example: parameterName Identity, date names StartDate and EndDate, and values it's,
            // a and b give the command followed by -Identity 'it''s' -StartDate 'a' -EndDate 'b'.
            return GetConstructedCommand(identity) + " -" + startDateName + " " + Quote(startDate) + " -" + endDateName + " " + Quote(endDate);
        }

        private static String Quote(String value)
        {
            // Inside single quotes PowerShell treats $ and backticks literally, and '' is the only
            // escape. A null value throws at Replace.
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
