// Stand-in for the host platform (DecisionsFramework): its log, business rule exception and
// validation types, with only the members the module calls. Not the host's own code.
using System;

namespace DecisionsFramework
{
    /// <summary>
    /// Writes each entry as one line on the standard error stream.
    /// </summary>
    public class Log
    {
        private string category;

        public Log(string category)
        {
            this.category = category;
        }

        public void Debug(string message, params object[] args)
        {
            Write("DEBUG", message, args);
        }

        public void Warn(string message, params object[] args)
        {
            Write("WARN", message, args);
        }

        public void Error(Exception exception, string message)
        {
            Write("ERROR", message + " " + exception, null);
        }

        private void Write(string level, string message, object[] args)
        {
            Console.Error.WriteLine("{0} [{1}] {2}", level, category, args == null || args.Length == 0 ? message : string.Format(message, args));
        }
    }

    /// <summary>
    /// A rule failure whose message the host shows to the user.
    /// </summary>
    public class BusinessRuleException : Exception
    {
        public BusinessRuleException(string message) : base(message)
        {
        }
    }

    public enum BreakLevel
    {
        NoErrorsOrWarnings,
        Fatal
    }

    public class ValidationIssue
    {
        public ValidationIssue(object source, string message, string details, BreakLevel breakLevel)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

namespace DecisionsFramework.Utilities
{
    /// <summary>
    /// An entity whose issues the host shows on its edit form.
    /// </summary>
    public interface IValidationSource
    {
        ValidationIssue[] GetValidationIssues();
    }
}
