/*
 * Carries a report failure message together with the exception that caused it.
 */
using System;

namespace Evraro.BelvaRo.Reporting
{
    public class ReportException : Exception
    {
        public ReportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
